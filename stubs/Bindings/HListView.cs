// Plain stand-in for sephiroth's HListView library binding (IT.Sephiroth.Android.Library.Widget):
// a horizontal list that builds one child view per adapter item, rebuilds them when the adapter
// reports a change, and raises ItemClick when a row is tapped or for PerformItemClick(position).
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Database;
using Android.Util;
using Android.Views;
using Android.Widget;

namespace IT.Sephiroth.Android.Library.Widget
{
	public abstract class AdapterView : ViewGroup
	{
		protected AdapterView (Context context) : base (context) { }
		protected AdapterView (Context context, IAttributeSet attrs) : base (context, attrs) { }

		public event EventHandler<ItemClickEventArgs> ItemClick;

		public virtual bool PerformItemClick (View view, int position, long id)
		{
			// Returns true only when a handler is attached, as the library does, but plays no
			// click sound.
			var handler = ItemClick;
			if (handler == null) return false;
			handler (this, new ItemClickEventArgs (this, view, position, id));
			return true;
		}

		public class ItemClickEventArgs : EventArgs
		{
			public ItemClickEventArgs (AdapterView p0, View p1, int p2, long p3)
			{
				P0 = p0; P1 = p1; P2 = p2; P3 = p3;
			}

			public AdapterView P0 { get; }
			public View P1 { get; }
			public int P2 { get; }
			public long P3 { get; }
		}
	}

	public abstract class AbsHListView : AdapterView
	{
		protected AbsHListView (Context context) : base (context) { }
		protected AbsHListView (Context context, IAttributeSet attrs) : base (context, attrs) { }
	}

	public class HListView : AbsHListView
	{
		IListAdapter adapter;
		readonly List<View> rows = new List<View> ();
		Observer observer;

		public HListView (Context context) : base (context) { }
		public HListView (Context context, IAttributeSet attrs) : base (context, attrs) { }

		public IListAdapter Adapter { get { return adapter; } }

		public void SetAdapter (IListAdapter newAdapter)
		{
			if (adapter != null && observer != null)
				adapter.UnregisterDataSetObserver (observer);
			adapter = newAdapter;
			if (adapter != null) {
				observer = observer ?? new Observer (this);
				adapter.RegisterDataSetObserver (observer);
			}
			Rebuild ();
		}

		/// <summary>Taps the row at <paramref name="position"/>, as a user would.</summary>
		public bool PerformItemClick (int position)
		{
			if (adapter == null || position < 0 || position >= adapter.Count) return false;
			return PerformItemClick (position < rows.Count ? rows [position] : null, position, adapter.GetItemId (position));
		}

		void Rebuild ()
		{
			RemoveAllViews ();
			rows.Clear ();
			if (adapter == null) return;
			// Every item gets a view at once and convertView is always null, unlike HListView,
			// which makes views only for visible positions and reuses recycled ones.
			for (int i = 0; i < adapter.Count; i++) {
				var row = adapter.GetView (i, null, this);
				rows.Add (row);
				if (row == null) continue;
				var position = i;
				row.Click += (sender, e) => PerformItemClick (position);
				AddView (row);
			}
		}

		sealed class Observer : DataSetObserver
		{
			readonly HListView list;
			public Observer (HListView list) { this.list = list; }
			public override void OnChanged () { list.Rebuild (); }
			public override void OnInvalidated () { list.Rebuild (); }
		}
	}
}
