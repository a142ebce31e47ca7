/*
 * Wraps an equality delegate and a hash delegate into an IEqualityComparer<T>; each interface call
 * forwards straight to its delegate.
 */
using System;
using System.Collections.Generic;

// ReSharper disable once CheckNamespace
namespace Jalvotec.Core
{
	public static class FuncComparer
	{
		/// <summary>
		/// Callers must keep both functions consistent: values the first function deems equal need
		/// equal hashes, or hash-based collections miss matches.
		/// </summary>
		public static IEqualityComparer<T> CreateComparer<T> (Func<T, T, bool> comparerFunc, Func<T, int> hashcodeFunc)
		{
			return new FuncComparerImpl<T> (comparerFunc, hashcodeFunc);
		}

		private class FuncComparerImpl<T> : IEqualityComparer<T>
		{
			readonly Func<T, T, bool> _comparerFunc;
			readonly Func<T, int> _hashcodeFunc;

			public FuncComparerImpl (Func<T, T, bool> comparerFunc, Func<T, int> hashcodeFunc)
			{
				_hashcodeFunc = hashcodeFunc;
				_comparerFunc = comparerFunc;
			}

			bool IEqualityComparer<T>.Equals (T x, T y)
			{
				return  _comparerFunc.Invoke (x, y);
			}

			public int GetHashCode (T obj)
			{
				return _hashcodeFunc.Invoke (obj);
			}
		}
	}
}
