/*
 * Renders a mention suggestion row. The whole name is drawn in the mention colour at alpha 153 of
 * 255, and the range from HighlightStart to HighlightEnd is then overlaid in the full colour.
 */
using Android.Text;
using Android.Views;
using Android.Widget;
using Android.Text.Style;
using Jalvotec.Core;
using Color = Android.Graphics.Color;

namespace Jalvotec.Droid
{
	class MentionViewHolder : BaseViewHolder<MentionSuggestionInfo>
	{
		readonly TextView _textView;

		public MentionViewHolder(View v)
		{
			_textView = v.FindViewById<TextView>(Resource.Id.textView);
		}

		public override void UpdateForData(MentionSuggestionInfo data)
		{
			var ssb = new SpannableString(data.Mention.Name);

			var spanColor = data.Mention.NameColor.ToAndroidColor();
			var textColor = Colors.WithAlpha(spanColor, 153);
			var grayColorSpan = new ForegroundColorSpan(textColor);
			var colorSpan = new ForegroundColorSpan(spanColor);

			ssb.SetSpan(grayColorSpan, 0, ssb.Length(), SpanTypes.ExclusiveExclusive);
			// HighlightStart and HighlightEnd must lie within the name's length, or SetSpan
			// throws.
			ssb.SetSpan(colorSpan, data.HighlightStart, data.HighlightEnd, SpanTypes.ExclusiveExclusive);
			_textView.TextFormatted = ssb;
		}
	}
}
