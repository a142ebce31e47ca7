using System;
using Android.Graphics;
using Android.Views;

namespace Jalvotec.Droid
{
    /// <summary>
    /// Shared drawing logic for views that clip their content to their background's shape through
    /// an alpha mask.
    /// </summary>
    public static class ClippedViewTemplate
    {
        public static Paint CreatePaint()
        {
            var paint = new Paint();
            // DstIn keeps the drawn content only where the mask has alpha.
            paint.SetXfermode(new PorterDuffXfermode(PorterDuff.Mode.DstIn));
            return paint;
        }

        /// <summary>
        /// Recycles the native bitmap memory at once and nulls the caller's field so Draw builds a
        /// new one.
        /// </summary>
        static void ClearBitmap(ref Bitmap b)
        {
            if (b != null)
            {
                b.Recycle();
                b = null;
            }
        }

        public static void OnSizeChanged(ClippedViewState state, int w, int h, int oldw, int oldh)
        {
            ClearBitmap(ref state.MaskBitmap);
            state.SetupBitmap(w, h);
        }

        public static void OnDetachedFromWindow(ClippedViewState state)
        {
            ClearBitmap(ref state.MaskBitmap);
        }

        public static void Draw(Canvas canvas, ClippedViewState state, View view, Action<Canvas> baseDraw)
        {
            if (state.MaskBitmap == null)
            { // create the bitmap lazily, since we don't have time to do it in OnSizeChanged because that happens too early
                state.SetupBitmap(view.Width, view.Height);
            }
            baseDraw(canvas);
            // Without a mask or a background there is no shape to clip to.
            if (state.MaskBitmap == null || view.Background == null) return;
            // The mask is cleared and the background drawn into it anew each frame.
            state.MaskCanvas.DrawColor(Color.Transparent, PorterDuff.Mode.Clear);
            view.Background.Draw(state.MaskCanvas);
            canvas.DrawBitmap(state.MaskBitmap, 0, 0, state.Paint);
        }
    }
}
