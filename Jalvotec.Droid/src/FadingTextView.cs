/*
 * A TextView that draws its text through its own single-line BoringLayout instead of the normal
 * TextView drawing. The layout is rebuilt whenever the text changes or the view is laid out, using
 * the current paint's font metrics and the view's width. Draw skips the base drawing and paints
 * only that layout.
 */
using System;
using Android.Content;
using Android.Graphics;
using Android.Runtime;
using Android.Text;
using Android.Util;
using Android.Views;
using Android.Webkit;
using Android.Widget;
using Java.Lang;

namespace Jalvotec.Droid
{
	public class FadingTextView : TextView
	{
	    private BoringLayout _layout;
		private Paint.FontMetricsInt _baseMetrics;
		private BoringLayout.Metrics _metrics = new BoringLayout.Metrics();

        public FadingTextView(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        public FadingTextView(Context context) : base(context)
        {
        }

        public FadingTextView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public FadingTextView(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle)
        {
        }

        /// <summary>
        /// Rebuilt here because the cached layout still holds the old text.
        /// </summary>
        protected override void OnTextChanged(ICharSequence text, int start, int lengthBefore, int lengthAfter)
        {
            base.OnTextChanged(text, start, lengthBefore, lengthAfter);
            UpdateLayout();
        }

        protected override void OnLayout(bool changed, int left, int top, int right, int bottom)
        {
            base.OnLayout(changed, left, top, right, bottom);
            // Rebuilt after layout because the layout width comes from Width, which is settled
            // once the view is laid out.
            UpdateLayout();
        }

		private void UpdateLayout()
		{
			// The metrics object is created once and refilled on each update.
			if (_baseMetrics == null)
				_baseMetrics = new Paint.FontMetricsInt();

			this.Paint.GetFontMetricsInt(_baseMetrics);

			// The layout metrics get the view width plus the font's vertical metrics, copied field
			// by field.
			_metrics.Width = Width;
			_metrics.Ascent = _baseMetrics.Ascent;
			_metrics.Bottom = _baseMetrics.Bottom;
			_metrics.Descent = _baseMetrics.Descent;
			_metrics.Leading = _baseMetrics.Leading;
			_metrics.Top = _baseMetrics.Top;

			// ReplaceOrMake reuses the existing layout where it can; the final true includes font
			// padding in the layout.
			_layout = _layout == null ?
                new BoringLayout(TextFormatted, Paint, Width, Android.Text.Layout.Alignment.AlignNormal, 1.0f, 0f, _metrics, true) :
                _layout.ReplaceOrMake (TextFormatted, Paint, Width, Android.Text.Layout.Alignment.AlignNormal, 1.0f, 0f, _metrics, true);
		}

		/// <summary>
		/// Base drawing is not called, so nothing appears before the first update has built a
		/// layout.
		/// </summary>
		public override void Draw(Canvas canvas)
		{
			if (_layout != null)
				_layout.Draw (canvas);
		}
	}
}
