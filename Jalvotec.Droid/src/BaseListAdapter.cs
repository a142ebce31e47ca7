/*
 * Adapts an indexed item source to Android list views. GetView reuses the recycled view or
 * inflates LayoutId, then fills it through an IViewHolder kept in the view's Tag or through a
 * plain updater delegate. Which of the two is used depends on the constructor chosen.
 * StaticListAdapter<TItem> backs this with an IReadOnlyList; UpdateItems replaces the list and
 * notifies both the Android list and ItemsUpdated subscribers. The static StaticListAdapter class
 * provides type-inferring factories, including ones that start from an empty list.
 */
using System.Collections.Generic;
using System;
using Android.Views;
using Android.Widget;
using Android.Runtime;
using Java.Lang;
using Jalvotec.Core;

namespace Jalvotec.Droid
{
	public abstract class BaseListAdapter<TItem> : BaseAdapter
	{
		readonly Func<View, IViewHolder<TItem>> _viewHolderFactory;
		readonly Action<View, TItem> _viewUpdater;

		/// <summary>
		/// Each constructor sets only one of the two delegates; the other stays null.
		/// </summary>
		protected BaseListAdapter(Func<View, IViewHolder<TItem>> viewHolderFactory)
		{
			_viewHolderFactory = viewHolderFactory;
		}

		protected BaseListAdapter(Action<View, TItem> viewUpdater)
		{
			_viewUpdater = viewUpdater;
		}

		public override Java.Lang.Object GetItem(int position)
		{
			// Always null; callers read items through the typed indexer instead.
			return null;
		}

		public override long GetItemId(int position)
		{
			// The id is just the position, so ids do not follow items when the list changes.
			return position;
		}

		public abstract TItem this[int index] { get; }

		public override View GetView(int position, View convertView, ViewGroup parent)
		{
			var view = convertView ?? CreateView(parent);
			UpdateViewWithData(view, position, this[position]);
			return view;
		}

		/// <summary>
		/// A holder stored in Tag by CreateView takes precedence; otherwise the updater given to
		/// the other constructor is called.
		/// </summary>
		protected virtual void UpdateViewWithData(View view, int position, TItem data)
		{
			var viewHolder = view.Tag as IViewHolder<TItem>;
			if (viewHolder != null)
			{
				viewHolder.UpdateForData(data);
			}
			else
			{
				_viewUpdater(view, data);
			}
		}

		protected virtual View CreateView(ViewGroup parent)
		{
			var inflater = LayoutInflater.From(parent.Context);
			// Passing attachToRoot false applies the parent's layout parameters without adding the
			// view to it.
			var view = inflater.Inflate(LayoutId, parent, false);

			if (_viewHolderFactory != null)
			{
				var viewHolder = _viewHolderFactory(view);
				// The cast requires the holder to be a Java.Lang.Object, as BaseViewHolder is,
				// because Tag holds Java objects.
				view.Tag = (Java.Lang.Object)viewHolder;
			}

			view.SetAllTypefacesFromTags();
			return view;
		}

		protected abstract int LayoutId { get; }
	}

	public static class StaticListAdapter
	{
		public static StaticListAdapter<TItem> Create<TItem>(
			IReadOnlyList<TItem> items, int layoutId, Func<View, IViewHolder<TItem>> viewHolderFactory)
		{
			return new StaticListAdapter<TItem>(items, layoutId, viewHolderFactory);
		}

		public static StaticListAdapter<TItem> Create<TItem>(
			IReadOnlyList<TItem> items, int layoutId, Action<View, TItem> viewUpdater)
		{
			return new StaticListAdapter<TItem>(items, layoutId, viewUpdater);
		}

		public static StaticListAdapter<TItem> Create<TItem>(int layoutId, Func<View, IViewHolder<TItem>> viewHolderFactory)
		{
			return new StaticListAdapter<TItem>(ReadOnlyCollections<TItem>.Empty, layoutId, viewHolderFactory);
		}

		public static StaticListAdapter<TItem> Create<TItem>(int layoutId, Action<View, TItem> viewUpdater)
		{
			return new StaticListAdapter<TItem>(ReadOnlyCollections<TItem>.Empty, layoutId, viewUpdater);
		}
	}

	public class StaticListAdapter<TItem> : BaseListAdapter<TItem>, IHomogenousListAdapter
	{
		IReadOnlyList<TItem> _items;
		int _layoutId;

		public StaticListAdapter(
			IReadOnlyList<TItem> items, int layoutId, Func<View, IViewHolder<TItem>> viewHolderFactory)
			: base(viewHolderFactory)
		{
			Initialize(items, layoutId);
		}

		public StaticListAdapter(IReadOnlyList<TItem> items, int layoutId, Action<View, TItem> viewUpdater)
			: base(viewUpdater)
		{
			Initialize(items, layoutId);
		}

		/// <summary>
		/// Also raised from the constructors, where no subscriber can be attached yet.
		/// </summary>
		public event Action ItemsUpdated;

		void OnItemsUpdated()
		{
			var handler = ItemsUpdated;
			if (handler != null) handler();
		}

		void Initialize(IReadOnlyList<TItem> items, int layoutId)
		{
			_layoutId = layoutId;
			_items = items;
			OnItemsUpdated();
		}

		public override int Count
		{
			get
			{
				return _items.Count;
			}
		}

		public override TItem this[int index]
		{
			get { return _items[index]; }
		}

		protected override int LayoutId
		{
			get
			{
				return _layoutId;
			}
		}

		public void UpdateItems(IReadOnlyList<TItem> items)
		{
			_items = items;
			// The list view is notified before ItemsUpdated subscribers run.
			NotifyDataSetChanged();
			OnItemsUpdated();
		}

		public IReadOnlyList<TItem> Items
		{
			get
			{
				return _items;
			}
		}

		public int ItemViewType { get; set; }

		/// <summary>
		/// Returns the same value for every position.
		/// </summary>
		public override int GetItemViewType(int position)
		{
			return ItemViewType;
		}
	}
}
