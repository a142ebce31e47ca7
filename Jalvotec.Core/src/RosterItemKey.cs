/*
 * Base for roster sort keys. It wraps one roster item and gives subclasses comparison shortcuts
 * that forward to ComparerUtil.
 */
using System;

namespace Jalvotec.Core {
    internal abstract class RosterItemKey<T> where T : RosterItem {
        protected readonly T _rosterItem;

        internal RosterItemKey(T rosterItem) {
            _rosterItem = rosterItem;
        }

        /// <summary>
        /// Final tie-breakers: name, then id, both compared with CompareString, so case and spaces
        /// are ignored. Two items that match on both compare equal.
        /// </summary>
        protected int DefaultCompareTo(RosterItemKey<T> other) {
            int res;
            if ((res = CompareString(_rosterItem.Name, other._rosterItem.Name)) != 0) {
                return res;
            }
            return CompareString(_rosterItem.Id, other._rosterItem.Id);
        }

        protected int CompareAny<TValue, TKey>(TValue x, TValue y, Func<TValue, TKey> key) {
            return ComparerUtil.CompareAny(x, y, key);
        }

        protected int CompareNullable<TValue, TKey>(TValue x, TValue y, Func<TValue, TKey?> key) where TKey : struct {
            return ComparerUtil.CompareNullable(x, y, key);
        }

        protected int CompareString(string x, string y) {
            return ComparerUtil.CompareString(x, y);
        }
    }
}
