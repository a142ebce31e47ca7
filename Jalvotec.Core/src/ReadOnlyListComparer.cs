using System.Collections.Generic;
using System.Linq;

// ReSharper disable once CheckNamespace
namespace Jalvotec.Core
{
	// implements IEqualityComparer<T> so it can be used in HashSet or as another Dictionary's comparator.
	public class ReadOnlyListComparer<T> : IEqualityComparer<IReadOnlyList<T>>
	{
		public bool Equals(IReadOnlyList<T> x, IReadOnlyList<T> y)
		{
			// Same reference, including both null, is equal; the Count check skips the element
			// walk when lengths differ.
			return ReferenceEquals(x, y) || (x != null && y != null && x.Count == y.Count && x.SequenceEqual(y));
		}

		public int GetHashCode(IReadOnlyList<T> obj)
		{
			if (obj == null)
				return 0;

			// XOR ignores order, so [a,b] and [b,a] hash alike, and pairs of equal elements cancel
			// to zero.
			return obj.Select(e => EqualityComparer<T>.Default.GetHashCode(e)).Aggregate(0, (a, b) => a ^ b);
		}
	}
}
