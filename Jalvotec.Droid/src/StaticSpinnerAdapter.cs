using System;
using System.Collections.Generic;
using Android.Content;
using Android.Database;
using Android.Views;
using Android.Widget;
using Jalvotec.Core;
using Java.Interop;
using Android.Runtime;

namespace Jalvotec.Droid
{
    /// <summary>
    /// Spinner adapter over a fixed list of items; replacing Items tells the registered observers
    /// that the data changed.
    /// </summary>
    public abstract class StaticSpinnerAdapter<T> : Java.Lang.Object, ISpinnerAdapter
    {
        readonly DataSetObservable _observable = new DataSetObservable();
        IReadOnlyList<T> _items = ReadOnlyCollections<T>.Empty;
        readonly LayoutInflater _li;

        public StaticSpinnerAdapter (Context c)
        {
            _li = LayoutInflater.From (c);
        }

        public IReadOnlyList<T> Items
        {
            get { return _items; }
            set
            {
                _items = value;
                _observable.NotifyChanged ();
            }
        }

        /// <summary>
        /// The item at a spinner's selected position, or the default when nothing is selected.
        /// </summary>
        public T ItemAt (int position)
        {
            return position >= 0 && position < _items.Count ? _items [position] : default (T);
        }

        public View GetDropDownView (int position, View convertView, ViewGroup parent)
        {
            return GetView (position, convertView, parent);
        }

        public Java.Lang.Object GetItem (int position)
        {
            // Returns null for every position; callers should read Items instead of GetItem.
            return null;
        }

        public long GetItemId (int position)
        {
            // The position is used as the id, and HasStableIds is false, so ids change when the
            // list is replaced.
            return position;
        }

        public int GetItemViewType (int position)
        {
            return 0;
        }

        public View GetView (int position, View convertView, ViewGroup parent)
        {
            // A recycled view is reused only if it is a TextView; otherwise a new one is inflated.
            var result = convertView as TextView ?? CreateView (parent);
            result.Text = GetDisplayName (_items [position]);
            return result;
        }

        TextView CreateView (ViewGroup root)
        {
            // Passing false for attach lets the parent's layout parameters apply without adding
            // the view twice.
            var result = (TextView)_li.Inflate (Resource.Layout.SpinnerItem, root, false);
            result.SetTypefaceFromTag ();
            return result;
        }

        /// <summary>
        /// Converts each item to its display string
        /// </summary>
        public abstract string GetDisplayName (T item);

        public void RegisterDataSetObserver (DataSetObserver observer)
        {
            _observable.RegisterObserver (observer);
        }

        public void UnregisterDataSetObserver (DataSetObserver observer)
        {
            _observable.UnregisterObserver (observer);
        }

        public int Count => _items.Count;

        /// <summary>
        /// Ids are not stable because they are only positions.
        /// </summary>
        public bool HasStableIds => false;

        public bool IsEmpty => _items.Count == 0;

        public int ViewTypeCount => 1;
    }
}
