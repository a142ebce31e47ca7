/*
 * Wraps a source list so that every read passes an element through the read conversion and every
 * set, add or insert passes it through the write conversion before it reaches the source. Nothing
 * is cached, so changes made through either list show in the other at once. Count, IsReadOnly,
 * Clear and RemoveAt act on the source directly.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Jalvotec.Core
{
    /// <summary>
    /// A live two-way view of a list: reads convert with toDestination, writes convert back with
    /// toSource.
    /// </summary>
    public class MutableProjectedList<TSource, TDestination> : IList<TDestination>
    {
        private readonly IList<TSource> _source;
        private readonly Func<TSource, TDestination> _toDestination;
        private readonly Func<TDestination, TSource> _toSource;

        public MutableProjectedList(IList<TSource> source, Func<TSource, TDestination> toDestination, Func<TDestination, TSource> toSource)
        {
            _source = source;
            _toDestination = toDestination;
            _toSource = toSource;
        }

        public TDestination this[int index]
        {
            get { return _toDestination(_source[index]); }
            set { _source[index] = _toSource(value); }
        }

        public int Count => _source.Count;

        public bool IsReadOnly => _source.IsReadOnly;

        public void Add(TDestination item) => _source.Add(_toSource(item));

        public void Clear() => _source.Clear();

        public bool Contains(TDestination item) => IndexOf(item) >= 0;

        public void CopyTo(TDestination[] array, int arrayIndex)
        {
            foreach (var item in this) array[arrayIndex++] = item;
        }

        public IEnumerator<TDestination> GetEnumerator() => _source.Select(_toDestination).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>
        /// Converts source items one by one in order and compares each with the default equality of
        /// TDestination, so the cost grows with the list. Contains and Remove treat a negative
        /// result as no match.
        /// </summary>
        public int IndexOf(TDestination item) => this.FindIndex(x => EqualityComparer<TDestination>.Default.Equals(x, item));

        public void Insert(int index, TDestination item) => _source.Insert(index, _toSource(item));

        public bool Remove(TDestination item)
        {
            // Only the first item whose converted value equals item is removed. For a source [1,
            // 2, 2] read as strings, Remove("2") deletes index 1 and leaves one "2".
            var index = IndexOf(item);
            if (index >= 0) _source.RemoveAt(index);
            return index >= 0;
        }

        public void RemoveAt(int index) => _source.RemoveAt(index);
    }
}
