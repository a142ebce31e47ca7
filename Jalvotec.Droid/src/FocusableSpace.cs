/*
 * Plain view that draws nothing. It keeps only View's behaviour, such as size, background and
 * focus handling.
 */
using System;
using Android.Content;
using Android.Graphics;
using Android.Runtime;
using Android.Util;
using Android.Views;

namespace Jalvotec.Droid
{
	public class FocusableSpace : View
	{
		public FocusableSpace(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
		{
		}

		public FocusableSpace(Context context) : base(context)
		{
		}

		public FocusableSpace(Context context, IAttributeSet attrs) : base(context, attrs)
		{
		}

		public FocusableSpace(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr)
		{
		}

		/// <summary>
		/// The override is deliberately empty, so the view paints no content of its own.
		/// </summary>
		protected override void OnDraw(Canvas canvas)
		{
			
		}
	}
}
