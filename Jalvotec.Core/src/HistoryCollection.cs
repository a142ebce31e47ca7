/*
 * List of history items guarded by one lock. It publishes a HistoryChange on an Rx subject when
 * items are appended, prepended, replaced wholesale or updated. Subscribers receive each event
 * synchronously while the lock is still held, so they see the list in the state that produced it,
 * and a subscriber that blocks also holds up every writer. RunWithLock lets callers group several
 * reads and writes under the same lock. Several IList members throw NotSupportedException, so
 * changes go through the notifying methods or the removal methods.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Subjects;

namespace Jalvotec.Core {
    public class HistoryCollection<T> : IList<T> {
        private readonly List<T> _items;
        private readonly object _sync = new object();
        /// <summary>
        /// A plain Subject passes OnNext directly to current subscribers without buffering, so
        /// changes made before someone subscribes are not replayed.
        /// </summary>
        private readonly ISubject<HistoryChange<T>> _changeSubject = new Subject<HistoryChange<T>>();

        public HistoryCollection() {
            _items = new List<T>();
        }

        public IObservable<HistoryChange<T>> Changes
        {
            get { return _changeSubject; }
        }
        
        /// <summary>
        /// Returns the same object the methods lock on, so outside code can lock it to group calls,
        /// just as RunWithLock does.
        /// </summary>
        public object SyncRoot
        {
            get { return _sync; }
        }

        private void OnChanged(HistoryChangeType historyChangeType,
            ReadOnlyCollection<T> newItems) {
            _changeSubject.OnNext(new HistoryChange<T>(historyChangeType, newItems));
        }

        /// <summary>
        /// Appended items are reported as NewItems carrying exactly the collection passed in.
        /// </summary>
        public void AppendRange(ReadOnlyCollection<T> newItems) {
            if (newItems == null)
                throw new ArgumentNullException("newItems");
            lock (_sync) {
                _items.AddRange(newItems);
                OnChanged(HistoryChangeType.NewItems, newItems);
            }
        }

        /// <summary>
        /// Inserting at index 0 keeps the given order: prepending [a,b] to [c] gives [a,b,c]. The
        /// change is reported as NewPage.
        /// </summary>
        public void PrependRange(ReadOnlyCollection<T> newItems) {
            if (newItems == null)
                throw new ArgumentNullException("newItems");
            lock (_sync) {
                _items.InsertRange(0, newItems);
                OnChanged(HistoryChangeType.NewPage, newItems);
            }
        }

        /// <summary>
        /// Removes everything from rangeStart to the end. With 5 items and rangeStart 3, items 3
        /// and 4 are removed; rangeStart equal to Count removes nothing, and a value outside
        /// 0..Count makes RemoveRange throw. Count takes the lock again, which Monitor allows on
        /// the same thread. No change event is raised.
        /// </summary>
        public void DeleteToEnd(int rangeStart) {
            lock (_sync) {
                _items.RemoveRange(rangeStart, Count - rangeStart);
            }
        }

        /// <summary>
        /// Removes only the first match and reports whether one was found. No change event is
        /// raised.
        /// </summary>
        public bool RemoveWhereFirst(Func<T, bool> p) {
            lock (_sync) {
                var index = _items.FindIndex(x => p(x));
                if (index >= 0) {
                    _items.RemoveAt(index);
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Replaces the whole contents and reports NewChat with the new items. Passing an empty
        /// collection is how the list is emptied, because Clear is refused.
        /// </summary>
        public void ResetAll(ReadOnlyCollection<T> newItems) {
            if (newItems == null)
                throw new ArgumentNullException("newItems");
            lock (_sync) {
                _items.Clear();
                _items.AddRange(newItems);
                OnChanged(HistoryChangeType.NewChat, newItems);
            }
        }

        /// <summary>
        /// Runs fun while holding the lock. The lock is reentrant, so fun may call any other member
        /// of this collection.
        /// </summary>
        public TOut RunWithLock<TOut>(Func<HistoryCollection<T>, TOut> fun) {
            lock(_sync) {
                return fun(this);
            }
        }

        public void RunWithLock(Action<HistoryCollection<T>> action) {
            lock(_sync) {
                action(this);
            }
        }

        #region IList<T>
        public int IndexOf(T item) {
            lock(_sync) {
                return _items.IndexOf(item);
            }
        }

        /// <summary>
        /// Insertion at an arbitrary index and replacement through the indexer are refused. Items
        /// enter only through the append, prepend, reset, Add and UpdateAt paths, and each of these
        /// raises an event.
        /// </summary>
        public void Insert(int index, T item) {
            throw new NotSupportedException();
        }

        public void RemoveAt(int index) {
            lock (_sync) {
                _items.RemoveAt(index);
            }
        }

        public T this[int index] {
            get {
                lock(_sync) {
                    return _items[index];
                }
            }
            set {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// The single item is wrapped in a one-element collection so the event has the same shape
        /// as one from AppendRange.
        /// </summary>
        public void Add(T item) {
            lock(_sync) {
                _items.Add(item);
                OnChanged(HistoryChangeType.NewItems, item.AsReadOnlyCollection());
            }
        }

        /// <summary>
        /// A replacement is reported as NewItems carrying only the new value. The index is not part
        /// of the event.
        /// </summary>
        public void UpdateAt(int index, T newItem) {
            lock(_sync) {
                _items[index] = newItem;
                OnChanged(HistoryChangeType.NewItems, newItem.AsReadOnlyCollection());
            }
        }

        public void Clear() {
            throw new NotSupportedException();
        }

        public bool Contains(T item) {
            lock(_sync) {
                return _items.Contains(item);
            }
        }

        public void CopyTo(T[] array, int arrayIndex) {
            lock(_sync) {
                _items.CopyTo(array, arrayIndex);
            }
        }

        public bool Remove(T item) {
            lock(_sync) {
                return _items.Remove(item);
            }
        }

        public int Count {
            get {
                lock(_sync) {
                    return _items.Count;
                }
            }
        }

        public bool IsReadOnly {
            get {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Enumerates the live list without taking the lock. Wrap the enumeration in RunWithLock to
        /// keep writers out, because List's enumerator throws if the list changes during iteration.
        /// </summary>
        public IEnumerator<T> GetEnumerator() {
            return _items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() {
            return _items.GetEnumerator();
        }
        #endregion
    }
}
