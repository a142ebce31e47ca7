/*
 * Comparison helpers that return the usual negative, zero or positive result, either by projecting
 * both values through a key selector or by normalizing strings first.
 */
using System;
using System.Collections.Generic;

namespace Jalvotec.Core {
    public static class ComparerUtil {
        public static int CompareAny<TValue, TKey>(TValue x, TValue y, Func<TValue, TKey> key)
        {
            var v1 = key(x);
            var v2 = key(y);
            return Comparer<TKey>.Default.Compare(v1, v2);
        }

        public static int CompareNullable<TValue, TKey>(TValue x, TValue y, Func<TValue, TKey?> key)
            where TKey : struct
        {
            var v1 = key(x);
            var v2 = key(y);
            // Nullable.Compare orders null before any value.
            return Nullable.Compare(v1, v2);
        }

        public static int CompareString(string x, string y)
        {
            // Trimming and removing spaces before an ordinal, case-insensitive compare makes "Ab
            // c" equal "abc". Null and empty strings are left as they are.
            if (!string.IsNullOrEmpty(x)) {
                x = x.Trim().Replace(" ", string.Empty);
            }
            if (!string.IsNullOrEmpty(y)) {
                y = y.Trim().Replace(" ", string.Empty);
            }
            return StringComparer.OrdinalIgnoreCase.Compare(x, y);
        }
    }
}
