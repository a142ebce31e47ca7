using Android.Graphics;

namespace Jalvotec.Droid
{
    /// <summary>
    /// Per-view mask bitmap, its canvas and the masking paint used by ClippedViewTemplate.
    /// </summary>
    public class ClippedViewState
    {
        public readonly Paint Paint = ClippedViewTemplate.CreatePaint();
        public Bitmap MaskBitmap;
        public Canvas MaskCanvas;

        public void SetupBitmap(int w, int h)
        {
            // Alpha8 stores only alpha, one byte per pixel, which is all the mask needs. A view
            // with no width or height gets no mask, as a bitmap can't have zero size.
            MaskBitmap = w > 0 && h > 0 ? Bitmap.CreateBitmap(w, h, Bitmap.Config.Alpha8) : null;
            MaskCanvas = MaskBitmap == null ? null : new Canvas(MaskBitmap);
        }
    }
}
