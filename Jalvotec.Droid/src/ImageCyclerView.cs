/*
 * Lays out one ImageView per image resource and, every 500 ms, shifts each image one slot along so
 * the set appears to rotate. SetImagesResources rebuilds the child views and starts cycling, and
 * the Visibility setter starts or stops it. Update re-posts itself with PostDelayed while
 * _updating is true, so StopUpdating only clears that flag and the chain ends at its next tick.
 * _offset carries the rotation from one tick to the next.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;
using Android.OS;
using Java.Lang;

namespace Jalvotec.Droid
{
	public class ImageCyclerView: LinearLayout
	{
		IList<int> _imageResourceIds;
		List<ImageView> _imageViews;
		bool _updating;
        const long FrameTime = 500;
		int _offset;


		public ImageCyclerView (IntPtr javaReference, JniHandleOwnership transfer) : base (javaReference, transfer)
		{
		}

		public ImageCyclerView(Context context): base(context) { }

		public ImageCyclerView(Context context, IAttributeSet attrs) : base(context, attrs) { }

		public ImageCyclerView(Context context, IAttributeSet attrs, int defStyle): base(context, attrs, defStyle) { }

		void UpdateImpl()
		{
			var length = _imageResourceIds.Count;
			for(int i=0; i < length; i++)
			{
			
				// Image i goes to slot (i + offset) mod count; with 3 images and offset 1, image 0
				// lands in slot 1, image 1 in slot 2 and image 2 in slot 0.
				_imageViews[(i + _offset)%length].SetImageResource(_imageResourceIds[i]);
			}
			// Wraps the offset so it stays in 0..count-1; StartUpdating never cycles an empty list.
			_offset = (_offset + 1)%_imageResourceIds.Count;
		}

		void Update()
		{
			if(_updating)
			{
				UpdateImpl();
				PostDelayed(Update, FrameTime);
			}
		}


		/// <summary>
		/// A callback that is already posted still runs once, but it sees the cleared flag and does
		/// nothing.
		/// </summary>
		void StopUpdating()
		{
			_updating = false;
		}

		void StartUpdating()
		{
			if(_imageResourceIds != null && _imageResourceIds.Count > 0)
			{
				// A pending callback from an earlier start is dropped, so only one chain runs.
				RemoveCallbacks(Update);
				_updating = true;
				Update();
			}
		}

        public override ViewStates Visibility
        {
            get { return base.Visibility;}
			set {
				base.Visibility = value;
				if (value == ViewStates.Visible)
					StartUpdating ();
				else
					StopUpdating ();
			}
		}

        public void SetImagesResources(IList<int> resIds)
		{
			// _offset is not reset, so a new list starts from the old rotation; the modulo in
			// UpdateImpl keeps it in range for a shorter list.
			StopUpdating();
			_imageResourceIds = resIds;
			RemoveAllViews ();
			_imageViews = new List<ImageView>(_imageResourceIds.Count);
			// All views share this one LayoutParams object, which leaves 3dp to the right of each
			// image.
			var layoutParams = new LayoutParams(LinearLayout.LayoutParams.WrapContent, LinearLayout.LayoutParams.WrapContent);
			layoutParams.RightMargin = (int)TypedValue.ApplyDimension(ComplexUnitType.Dip, 3, Context.Resources.DisplayMetrics);
			for(int i = 0; i < _imageResourceIds.Count; i ++)
			{
				var imageView = new ImageView(Context);
				imageView.LayoutParameters = layoutParams;
				AddView (imageView);
				_imageViews.Add(imageView);
			}
			StartUpdating();
		}
	}
}
