/*
 * A LinearLayout that hands its size changes, its detach and its drawing to ClippedViewTemplate,
 * along with a ClippedViewState owned by this instance. Size changes and detach run the base
 * behavior first and then the template. Draw gives the template base.Draw as a delegate, so the
 * template decides how the normal drawing is run.
 */
using System;
using Android.Content;
using Android.Graphics;
using Android.Runtime;
using Android.Util;
using Android.Widget;

namespace Jalvotec.Droid
{
	public class ClippedLinearLayout : LinearLayout
	{
		[CLSCompliant(false)]
		public ClippedLinearLayout(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
		{
		}

		public ClippedLinearLayout(Context context) : base(context)
		{
		}

		public ClippedLinearLayout(Context context, IAttributeSet attrs) : base(context, attrs)
		{
		}

		public ClippedLinearLayout(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle)
		{
		}

		protected override void OnSizeChanged(int w, int h, int oldw, int oldh)
		{
			base.OnSizeChanged(w, h, oldw, oldh);
			ClippedViewTemplate.OnSizeChanged(_clippedViewState, w, h, oldw, oldh);
		}

		protected override void OnDetachedFromWindow()
		{
			base.OnDetachedFromWindow();
			ClippedViewTemplate.OnDetachedFromWindow(_clippedViewState);
		}

		public override void Draw(Canvas canvas)
		{
			ClippedViewTemplate.Draw(canvas, _clippedViewState, this, base.Draw);
		}

		/// <summary>
		/// One state object per view, shared by all three hooks.
		/// </summary>
		private readonly ClippedViewState _clippedViewState = new ClippedViewState();
	}
}
