/*
 * Static helpers that toggle, spread and draw the checked state of the checkable layouts.
 */
using System;
using Android.Graphics;
using Android.Views;
using System.Linq;
using Android.Widget;
namespace Jalvotec.Droid
{
	/// <summary>
	/// Deriving from View gives access to the protected static MergeDrawableStates. The private
	/// constructor throws, so no instance can exist.
	/// </summary>
	public class CheckedViewTools : View
	{
		CheckedViewTools() : base(null)
		{
			throw new InvalidOperationException ();
		}

		[CLSCompliant(false)]
		public static readonly int[] CheckedStateSet = new[]{ Android.Resource.Attribute.StateChecked };

		public static void Toggle(ICheckable c)
		{
			c.Checked ^= true;
		}

		public static void SetChecked(View c, bool isChecked)
		{
			c.RefreshDrawableState ();
			var checkable = c.AllChildViews ().OfType<Android.Widget.ICheckable> ();
			foreach(var child in checkable)
				child.Checked = isChecked;
		}

		[CLSCompliant(false)]
		public static int[] ProcessDrawableState<T>(T view, int[] drawableState) where T: View, ICheckable
		{
			// The checked state is merged into the free trailing slot that callers reserve with
			// extraSpace + 1. When unchecked, the array is returned unchanged.
			if(view.Checked)
				MergeDrawableStates(drawableState, CheckedStateSet);

			return drawableState;	
		}
	}
}
