/*
 * Applies one fixed typeface to both drawing and measuring text, and fakes bold or italic when the
 * paint asks for a style that the typeface lacks.
 */
using Android.Graphics;
using Android.Text.Style;
using Android.Text;

namespace Jalvotec.Droid
{
	public class CustomTypefaceSpan : MetricAffectingSpan
	{
		readonly Typeface _typeface;

		public CustomTypefaceSpan(Typeface typeface)
		{
			_typeface = typeface;
		}

		public override void UpdateDrawState(TextPaint drawState)
		{
			Apply(drawState);
		}

		public override void UpdateMeasureState(TextPaint paint)
		{
			Apply(paint);
		}

		void Apply(Paint paint)
		{
			var oldStyle = paint.Typeface == null ? 0 : (int)paint.Typeface.Style;
			// For example, a bold-italic paint (3) over a bold typeface (1) gives 3 & ~1 = 2, so
			// only italic is faked, with a -0.25 skew.
			var fakeStyle = oldStyle & ~(int)_typeface.Style;

			if ((fakeStyle & ((int)TypefaceStyle.Bold)) != 0)
			{
				paint.FakeBoldText = true;
			}

			if ((fakeStyle & ((int)TypefaceStyle.Italic)) != 0)
			{
				paint.TextSkewX = -0.25f;
			}

			paint.SetTypeface(_typeface);
		}
	}
}
