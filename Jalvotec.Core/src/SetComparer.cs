/*
 * Equality comparer that treats two sets as equal when they hold the same elements, so sets can be
 * used as dictionary keys.
 */
using System.Collections.Generic;
using System.Linq;

namespace Jalvotec.Core {
    internal class SetComparer<T> : IEqualityComparer<ISet<T>> {
        public bool Equals(ISet<T> x, ISet<T> y) {
            return ReferenceEquals(x, y) || (x != null && y != null && x.SetEquals(y));
        }

        /// <summary>
        /// XOR of the element hashes does not depend on order, so equal sets always get the same
        /// hash. A null set hashes to 0.
        /// </summary>
        public int GetHashCode(ISet<T> obj) {
            return obj == null ? 0 :
                obj.Select(e => EqualityComparer<T>.Default.GetHashCode(e)).Aggregate(0, (a, b) => a ^ b);
        }
    }
}
