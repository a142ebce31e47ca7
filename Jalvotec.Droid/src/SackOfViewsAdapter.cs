/*
 * List adapter whose rows are whole views held in a list, one per position. It has a single view
 * type, which MergeAdapter assigns, and every row is disabled. Slots left null by the count
 * constructor are filled on first display through NewView, which subclasses must override.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Views;
using Android.Widget;
using Exception = System.Exception;

namespace Jalvotec.Droid
{
	public class SackOfViewsAdapter : BaseAdapter, IHomogenousListAdapter
	{
		IList<View> _views;

		public SackOfViewsAdapter(int count)
		{
			_views = new List<View>(count);
			for (int i = 0; i < count; ++i)
				_views.Add(null);
		}

		public SackOfViewsAdapter(List<View> views)
		{
			_views = views;
		}

		public int ItemViewType {
			get;
			set;
		}

		public override Java.Lang.Object GetItem(int position)
		{
			return _views[position];
		}

		public override int Count
		{
			get { return _views.Count; }
		}

		public override int ViewTypeCount {
			get {
				return 1;
			}
		}

		public override int GetItemViewType(int position) {
			return ItemViewType;
		}

		public override bool AreAllItemsEnabled()
		{
			return false;
		}

		public override bool IsEnabled(int position)
		{
			return false;
		}

		/// <summary>
		/// convertView is ignored: each position always returns its own stored view, creating and
		/// caching it the first time.
		/// </summary>
		public override View GetView(int position, View convertView, ViewGroup parent)
		{
			var result = _views[position];
			if (result == null) {
				result = NewView(position, parent);
				_views[position] = result;
			}
			return result;
		}

		public override long GetItemId(int position)
		{
			return position;
		}

		/// <summary>
		/// MergeAdapter uses this to find the piece to hide or show for a view.
		/// </summary>
		public virtual bool HasView(View v) {
			return _views.Contains(v);
		}

		protected virtual View NewView(int position, ViewGroup parent)
		{
			throw new Exception("You must override NewView()!");
		}
	}
}
