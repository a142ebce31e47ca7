/*
 * Wraps a string in a span that colours its whole length. ExclusiveExclusive keeps text inserted
 * at either edge uncoloured.
 */
using Android.Graphics;
using Android.Text;
using Android.Text.Style;
using Java.Lang;
using CharSequence = Java.Lang.ICharSequence;

namespace Jalvotec.Droid
{
	public static class StringTools
	{
		public static CharSequence WithColor(this string src, Color color){
			var s = new SpannableString(src);
			s.SetSpan(new ForegroundColorSpan(color), 0, src.Length, SpanTypes.ExclusiveExclusive);
			return s;
		}
	}
}
