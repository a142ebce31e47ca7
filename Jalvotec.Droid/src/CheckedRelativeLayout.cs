/*
 * The RelativeLayout form of the checkable layout. Its flag sets the checked drawable state and is
 * copied to checkable children, with all the work done by CheckedViewTools.
 */
using System;
using Android.Content;
using Android.Util;
using Android.Widget;
using Android.Runtime;

namespace Jalvotec.Droid
{
	public class CheckedRelativeLayout : RelativeLayout, ICheckable
	{
		[CLSCompliant(false)]
		public CheckedRelativeLayout (IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
		{
		}

		public CheckedRelativeLayout(Context context) : base(context)
		{
		}

		public CheckedRelativeLayout(Context context, IAttributeSet attrs) : base(context, attrs)
		{
		}

		public CheckedRelativeLayout(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle)
		{
		}

		public void Toggle()
		{
			CheckedViewTools.Toggle (this);
		}

		public bool Checked
		{ 
			get
			{
				return _checked;
			}
			set
			{
				// Assigned first so the drawable-state refresh inside SetChecked already sees the
				// new value.
				_checked = value;
				CheckedViewTools.SetChecked (this, value);
			}
		}

		protected override int[] OnCreateDrawableState (int extraSpace)
		{
			// Asks the base for one more slot than requested, which the checked state may fill.
			return CheckedViewTools.ProcessDrawableState (this, base.OnCreateDrawableState (extraSpace + 1));
		}

		private bool _checked;
	}
}
