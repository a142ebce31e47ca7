/*
 * Joins several list adapters, called pieces, into one ListView adapter. A global position is
 * mapped to a piece by walking the active pieces in order and subtracting their counts. Pieces can
 * be hidden or shown without being removed. Each piece gets its own view type from the roster.
 * Section indexes of pieces that implement ISectionIndexer are concatenated, and changes in any
 * piece are passed on through CascadeDataSetObserver.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Database;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Java.Lang;
using Math = System.Math;

namespace Jalvotec.Droid
{
	public class MergeAdapter : BaseAdapter, ISectionIndexer
	{
		public class PieceState 
		{
			public IHomogenousListAdapter Adapter;
			public bool IsActive = true;

			public PieceState(IHomogenousListAdapter adapter, bool isActive)
			{
				Adapter = adapter;
				IsActive = isActive;
			}
		}

		/// <summary>
		/// Keeps pieces in insertion order and caches the active subset in _active. Every change
		/// resets the cache to null so GetPieces rebuilds it.
		/// </summary>
		public class PieceStateRoster
		{
			protected List<MergeAdapter.PieceState> _pieces = new List<MergeAdapter.PieceState>();
			protected List<IHomogenousListAdapter> _active;
			int _newViewType = 0;

			public PieceStateRoster() {}

			public void Add(IHomogenousListAdapter adapter)
			{
				_pieces.Add(new PieceState(adapter, true));
				// The view type is the insertion index (0, 1, 2, …). ViewTypeCount counts all
				// pieces, including hidden ones, so every type stays below it.
				adapter.ItemViewType = _newViewType++;
				_active = null;
			}

			public void SetActive(IHomogenousListAdapter adapter, bool isActive)
			{
				foreach (var piece in _pieces) {
					if (piece.Adapter == adapter) {
						piece.IsActive = isActive;
						_active = null;
						break;
					}
				}
			}

			/// <summary>
			/// Hides or shows the first plain-view piece that holds v.
			/// </summary>
			public void SetActive(View v, bool isActive)
			{
				foreach (var piece in _pieces) {
					var sackAdapter = piece.Adapter as SackOfViewsAdapter;
					if (sackAdapter != null && sackAdapter.HasView(v)) {
						piece.IsActive = isActive;
						_active = null;
						break;
					}
				}
			}

			public List<PieceState> GetRawPieces() {
				return _pieces;
			}

			public List<IHomogenousListAdapter> GetPieces()
			{
				return _active ?? (_active = _pieces.Where(p => p.IsActive).Select(p => p.Adapter).ToList());
			}
		}

		protected PieceStateRoster _pieces = new PieceStateRoster();

		public MergeAdapter () {}

		public virtual void AddAdapter(IHomogenousListAdapter adapter)
		{
			_pieces.Add(adapter);
			adapter.RegisterDataSetObserver(new CascadeDataSetObserver(this));
		}

		public virtual void AddView(View view)
		{
			AddView(view, false);
		}

		public virtual void AddView(View view, bool enabled)
		{
			var viewList = new List<View>(1);
			viewList.Add(view);

			AddViews(viewList, enabled);
		}

		public virtual void AddViews(List<View> views)
		{
			AddViews(views, false);
		}

		/// <summary>
		/// Each view's typefaces are applied from its tags. An enabled set goes into
		/// EnabledSackAdapter so its rows are clickable; otherwise the rows are disabled.
		/// </summary>
		public virtual void AddViews(List<View> views, bool enabled)
		{
			foreach (var v in views)
				v.SetAllTypefacesFromTags ();
			if (enabled) {
				AddAdapter(new EnabledSackAdapter(views));
			} else {
				AddAdapter(new SackOfViewsAdapter(views));
			}
		}
		/// <summary>
		/// Example: for active pieces of 3 and 5 rows, position 4 skips the first (4 ≥ 3, leaving
		/// 1) and returns the second piece with 1. A position past the total returns a null adapter
		/// with the leftover offset.
		/// </summary>
		public Tuple<IHomogenousListAdapter, int> GetAdapterAndPositionInPiece(int position)
		{
			foreach (var piece in GetPieces()) {
				var size = piece.Count;
				if (position < size)
					return Tuple.Create(piece, position);
				position -= size;
			}
			return Tuple.Create((IHomogenousListAdapter)null, position);
		}
		/// <summary>
		/// Adds up the counts of the active pieces before the given piece. If the piece is absent
		/// or hidden, the result is the total count.
		/// </summary>
		public int GetOffset(IListAdapter piece)
		{
			var result = 0;
			foreach (var section in GetPieces()) {
				if (section == piece) {
					break;
				}
				result += section.Count;
			}
			return result;
		}

		public override Java.Lang.Object GetItem(int position)
		{
			var pieceAndPosition = GetAdapterAndPositionInPiece(position);
			return pieceAndPosition.Item1.GetItem(pieceAndPosition.Item2);
		}

		public override int Count
		{
			get
			{
				var pieces = GetPieces();
				return pieces.Sum(p => p.Count);
			}
		}

		public override int ViewTypeCount
		{
			get
			{
				// At least 1, because a list adapter must report one or more view types.
				return Math.Max(_pieces.GetRawPieces().Count, 1);
			}
		}

		public override int GetItemViewType(int position)
		{
			var pieceAndPosition = GetAdapterAndPositionInPiece(position);
			var piece = pieceAndPosition.Item1;
			return piece.ItemViewType;
		}

		/// <summary>
		/// Returning false makes the list ask IsEnabled row by row.
		/// </summary>
		public override bool AreAllItemsEnabled()
		{
			return false;
		}

		public override bool IsEnabled(int position)
		{
			foreach (var piece in GetPieces()) {
				var size = piece.Count;
				if (position < size)
					return piece.IsEnabled(position);
				position -= size;
			}
			return false;
		}

		public override View GetView(int position, View convertView, ViewGroup parent)
		{
			var pieceAndPosition = GetAdapterAndPositionInPiece(position);
			return pieceAndPosition.Item1.GetView(pieceAndPosition.Item2, convertView, parent);
		}

		public override long GetItemId(int position)
		{
			var pieceAndPosition = GetAdapterAndPositionInPiece(position);
			return pieceAndPosition.Item1.GetItemId(pieceAndPosition.Item2);
		}

		/// <summary>
		/// Section numbers run across the indexing pieces. Example: with A having 2 sections and B
		/// having 3, section 3 becomes 1 within B, and the result is A.Count plus B's position for
		/// section 1. Non-indexing pieces add rows but no sections. An unmatched section returns 0.
		/// </summary>
		public int GetPositionForSection(int section)
		{
			var position = 0;
			foreach (var piece in GetPieces()) {
				var v = piece as ISectionIndexer;
				if (v != null) 
				{
					var sectionArray = v.GetSections();
					var size = 0;
					if (sectionArray != null)
						size = sectionArray.Length;
					if (section < size)
						return position + v.GetPositionForSection(section);
					if (sectionArray != null)
						section -= size;
				}
				position += piece.Count;
			}
			return 0;
		}

		/// <summary>
		/// The reverse mapping. A row inside a non-indexing piece, or beyond the end, yields
		/// section 0.
		/// </summary>
		public int GetSectionForPosition(int position)
		{
			var sectionCount = 0;
			foreach (var piece in GetPieces()) {
				var size = piece.Count;
				var v = piece as ISectionIndexer;
				if (position < size) {
					if (v != null)
						return sectionCount + v.GetSectionForPosition(position);
					return 0;
				}
				if (v != null) {
					var sections = v.GetSections();
					if (sections != null)
						sectionCount += sections.Length;
				}
				position -= size;
			}
			return 0;
		}

		public Java.Lang.Object[] GetSections()
		{
			var section = new List<Java.Lang.Object>();
			foreach (var piece in GetPieces()) {
				var v = piece as ISectionIndexer;
				if (v != null) {
					var curr = v.GetSections();
					if (curr != null)
						section.AddRange(curr);
				}
			}
			return section.ToArray();
		}

		/// <summary>
		/// Notifying the list makes it re-read Count and the positions after the active set
		/// changes.
		/// </summary>
		public void SetActive(IHomogenousListAdapter adapter, bool isActive)
		{
			_pieces.SetActive(adapter, isActive);
			NotifyDataSetChanged();
		}

		public void SetActive(View v, bool isActive)
		{
			_pieces.SetActive(v, isActive);
			NotifyDataSetChanged();
		}

		protected List<IHomogenousListAdapter> GetPieces()
		{
			return _pieces.GetPieces();
		}

		private class EnabledSackAdapter : SackOfViewsAdapter
		{
			public EnabledSackAdapter(List<View> views) : base(views) {}

			public override bool AreAllItemsEnabled()
			{
				return true;
			}

			public override bool IsEnabled(int position)
			{
				return true;
			}
		}

		/// <summary>
		/// Forwards a piece's changed and invalidated events to the merged adapter.
		/// </summary>
		private class CascadeDataSetObserver : DataSetObserver
		{
			private readonly MergeAdapter _parent;

			public CascadeDataSetObserver(MergeAdapter parent)
			{
				_parent = parent;
			}

			public override void OnChanged()
			{
				_parent.NotifyDataSetChanged();
			}

			public override void OnInvalidated()
			{
				_parent.NotifyDataSetInvalidated();
			}
		}
	}
}
