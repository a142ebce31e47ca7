/*
 * A ListView that hands measuring to MaxHeightTemplate along with its MaxHeight and
 * base.OnMeasure, so the height limit is applied by that shared template.
 */
using Android.Content;
using Android.Util;
using Android.Widget;
using System;
using Android.Runtime;

namespace Jalvotec.Droid
{
	public class CollapsingListView : ListView
	{
		[CLSCompliant(false)]
		public CollapsingListView(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
		{
		}

		public CollapsingListView(Context context) : base(context)
		{
		}

		public CollapsingListView(Context context, IAttributeSet attrs) : base(context, attrs)
		{
		}

		public CollapsingListView(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle)
		{
		}

		/// <summary>
		/// Zero until set. DialogTools sets 216 for its dialog lists.
		/// </summary>
		public int MaxHeight { get; set; }

		protected override void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
		{
			MaxHeightTemplate.OnMeasure(this, this.MaxHeight, widthMeasureSpec, heightMeasureSpec, base.OnMeasure);
		}
	}
}
