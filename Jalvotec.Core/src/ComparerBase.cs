/*
 * Abstract base for IComparer<T> implementations: subclasses write Compare, and the protected
 * helpers let them pass each call unchanged to the matching ComparerUtil method.
 */
using System;
using System.Collections.Generic;

// ReSharper disable once CheckNamespace
namespace Jalvotec.Core
{
	public abstract class ComparerBase<T> : IComparer<T>
	{
		public abstract int Compare (T x, T y);

		protected int CompareAny<TValue, TKey> (TValue x, TValue y, Func<TValue, TKey> key)
		{
			return ComparerUtil.CompareAny(x, y, key);
		}

		protected int CompareNullable<TValue, TKey> (TValue x, TValue y, Func<TValue, TKey?> key)
			where TKey : struct
		{
			return ComparerUtil.CompareNullable(x, y, key);
		}

		protected int CompareString(string x, string y)
		{
			return ComparerUtil.CompareString(x, y);
		}
	}
}
