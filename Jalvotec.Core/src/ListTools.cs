/*
 * Extension helpers that wrap a single value in a one-element array, list or read-only collection,
 * copy sequences into read-only wrappers, and build a converting list view. The file also provides
 * a cached empty read-only collection per type and a boolean And.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Jalvotec.Core {
    public static class ListTools {
        public static T[] AsArray<T>(this T item) {
            return new [] { item };
        }

        public static List<T> AsList<T>(this T item) {
            return new [] { item }.ToList();
        }

        public static ReadOnlyCollection<T> AsReadOnlyCollection<T>(this T item) {
            return new [] { item }.ToReadOnlyCollection();
        }

        /// <summary>
        /// Returns a list view over src: toDestination converts items when reading and toSource
        /// converts them back when writing.
        /// </summary>
        public static IList<TDestination> MutableProjection
            <TSource, TDestination>(this IList<TSource> src,
            Func<TSource, TDestination> toDestination, Func<TDestination, TSource> toSource)
        {
            return new MutableProjectedList<TSource, TDestination>(src, toDestination, toSource);
        }

        public static IReadOnlyList<T> ToReadOnlyList<T>(this IEnumerable<T> items) {
            return items.ToList().AsReadOnly();
        }

        /// <summary>
        /// ToList copies the sequence first, so later changes to the source do not show through the
        /// wrapper.
        /// </summary>
        public static ReadOnlyCollection<T> ToReadOnlyCollection<T>(this IEnumerable<T> items) {
            return new ReadOnlyCollection<T>(items.ToList());
        }
    }

    public static class ReadOnlyCollections<T> {
        /// <summary>
        /// This is a static field on a generic class, so each T gets one shared empty instance.
        /// </summary>
        public static readonly ReadOnlyCollection<T> Empty = new T[] { }.ToReadOnlyCollection();
    }

    public static class BooleanFunctions {
    	public static bool And(bool a, bool b)
    	{
    		// Gives the same result as a && b: false when a is false, otherwise b.
    		return !a ? false : b;
    	}
    }
}
