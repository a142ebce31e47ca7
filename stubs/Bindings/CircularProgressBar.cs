// Plain stand-in for the CircularProgressBar library binding (Magicgoose.Circularprogressbar):
// a view that keeps its progress and text typeface.
using Android.Content;
using Android.Graphics;
using Android.Util;
using Android.Views;

namespace Magicgoose.Circularprogressbar
{
	public class CircularProgressBar : View
	{
		public CircularProgressBar (Context context) : base (context) { }
		public CircularProgressBar (Context context, IAttributeSet attrs) : base (context, attrs) { }

		public double Progress { get; private set; }
		public Typeface TextTypeface { get; private set; }

		public void SetProgress (double progress)
		{
			Progress = progress;
		}

		public void SetTextTypeface (Typeface typeface)
		{
			TextTypeface = typeface;
		}
	}
}
