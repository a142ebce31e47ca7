/*
 * Models a value that may be absent as a sequence of zero or one items, so it can be read with
 * HasValue and Value or walked with foreach and LINQ. The extensions build options from dictionary
 * lookups, nullable references and the first match of a sequence.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Jalvotec.Core
{
    public static class Option
    {
        /// <summary>
        /// A null argument still yields an option with HasValue true; only ToOption maps null to
        /// empty.
        /// </summary>
        public static IOption<T> FromValue<T>(T value)
        {
            return new Option<T>(value);
        }
    }

    public class Option<T> : IOption<T>
    {
        /// <summary>
        /// There is one shared instance per T, with HasValue false and Value left at default(T).
        /// </summary>
        public static readonly Option<T> Empty = new Option<T>();

        private Option()
        {
        }

        internal Option(T value)
        {
            HasValue = true;
            Value = value;
        }

        public bool HasValue { get; }

        public T Value { get; }

        public IEnumerator<T> GetEnumerator()
        {
            if (HasValue) yield return Value;
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public static class OptionExtensions
    {
        /// <summary>
        /// Empty when the key is missing.
        /// </summary>
        public static IOption<TV> GetOption<TK, TV>(this IDictionary<TK, TV> dictionary, TK key)
        {
            TV value;
            return dictionary.TryGetValue(key, out value) ? Option.FromValue(value) : Option<TV>.Empty;
        }

        /// <summary>
        /// Null gives an empty option.
        /// </summary>
        public static IOption<T> ToOption<T>(this T value) where T : class
        {
            return value == null ? Option<T>.Empty : Option.FromValue(value);
        }

        public static IOption<T> FirstOrEmpty<T>(this IEnumerable<T> items, Func<T, bool> predicate = null)
        {
            // Returns on the first item, so the rest of the sequence is never enumerated. A null
            // predicate accepts any item.
            foreach (var item in predicate == null ? items : items.Where(predicate))
                return Option.FromValue(item);
            return Option<T>.Empty;
        }
    }
}
