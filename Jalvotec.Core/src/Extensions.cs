using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Jalvotec.Core
{
    public static class CollectionExtensions
    {
        public static IEnumerable<T> NotNull<T>(this IEnumerable<T> items) where T : class
        {
            return items.Where(item => item != null);
        }

        public static ISet<T> ToSet<T>(this IEnumerable<T> items)
        {
            return new HashSet<T>(items);
        }

        /// <summary>
        /// Adds the item when present is true and removes it otherwise.
        /// </summary>
        public static void SetItemPresence<T>(this ISet<T> set, T item, bool present)
        {
            if (present) set.Add(item);
            else set.Remove(item);
        }

        /// <summary>
        /// The index of the first item from startIndex on that matches, or -1.
        /// </summary>
        public static int FindIndex<T>(this IEnumerable<T> items, Func<T, bool> predicate, int startIndex = 0)
        {
            var index = 0;
            foreach (var item in items)
            {
                if (index >= startIndex && predicate(item)) return index;
                index++;
            }
            return -1;
        }

        public static IEnumerable<T> InterleaveConst<T>(this IEnumerable<T> items, T separator)
        {
            var first = true;
            foreach (var item in items)
            {
                if (!first) yield return separator;
                first = false;
                yield return item;
            }
        }

        public static TV GetOrElseUpdate<TK, TV>(this IDictionary<TK, TV> dictionary, TK key, Func<TV> create)
        {
            TV value;
            if (!dictionary.TryGetValue(key, out value))
                dictionary[key] = value = create();
            return value;
        }

        public static IDictionary<TK, TV> GetCopyUnordered<TK, TV>(this IDictionary<TK, TV> dictionary)
        {
            return new Dictionary<TK, TV>(dictionary);
        }

        /// <summary>
        /// Clearing after disposing keeps a later call from disposing the same objects twice.
        /// </summary>
        public static void UnsubscribeAll(this ICollection<IDisposable> subscriptions)
        {
            foreach (var subscription in subscriptions.ToList())
                subscription.Dispose();
            subscriptions.Clear();
        }

        /// <summary>
        /// Null-safe; disposing twice is harmless for Rx subscriptions.
        /// </summary>
        public static void Unsubscribe(this IDisposable subscription)
        {
            subscription?.Dispose();
        }
    }

    public static class ActionExtensions
    {
        public static void Fire(this Action action)
        {
            action?.Invoke();
        }

        public static void Fire<T>(this Action<T> action, T arg)
        {
            action?.Invoke(arg);
        }

        public static void Run(this Action action)
        {
            action.Fire();
        }
    }

    public static class ObservableExtensions
    {
        public static IObservable<T> NotNull<T>(this IObservable<T> source)
        {
            return source.Where(x => x != null);
        }

        /// <summary>
        /// Each value is handed to the action through ThreadRunner, on the device's UI thread.
        /// </summary>
        public static IDisposable SubscribeOnUIThread<T>(this IObservable<T> source, Action<T> action)
        {
            return source.Subscribe(x => ThreadRunner.Run(() => action(x)));
        }
    }

    public static class TaskExtensions
    {
        /// <summary>
        /// Maps the result; a cancelled or faulted task passes through as the returned task's state.
        /// </summary>
        public static async Task<TOut> Select<TIn, TOut>(this Task<TIn> task, Func<TIn, TOut> map)
        {
            return map(await task.ConfigureAwait(false));
        }
    }

    public static class StringExtensions
    {
        /// <summary>
        /// Puts each value, as a quoted identifier, in place of the next "?"; used where SQL cannot
        /// bind a parameter, such as a table name.
        /// </summary>
        public static string InsertValues(this string format, params object[] values)
        {
            var index = 0;
            return string.Concat(format.Select(ch =>
                ch == '?' && index < values.Length ? "\"" + values[index++].ToString().Replace("\"", "\"\"") + "\"" : ch.ToString()));
        }
    }

    public static class DateTimeExtension
    {
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Milliseconds since the Unix epoch, UTC.
        /// </summary>
        public static long ToTimestamp(this DateTime dateTime)
        {
            return (long)(dateTime.ToUniversalTime() - Epoch).TotalMilliseconds;
        }
    }

    public static class MessageTypeExtensions
    {
        /// <summary>
        /// The data.renderer value of a message; plain text has none.
        /// </summary>
        public static string AsRenderer(this MessageType messageType)
        {
            return messageType == MessageType.Text ? null : messageType.ToString().ToLowerInvariant();
        }

        public static MessageType FromRenderer(string renderer)
        {
            return renderer == MessageType.Code.AsRenderer() ? MessageType.Code
                : renderer == MessageType.Markdown.AsRenderer() ? MessageType.Markdown
                : MessageType.Text;
        }
    }

    public static class JsonExtensions
    {
        public static T Parse<T>(this JToken token)
        {
            return token.ToObject<T>(JsonSerializer.SharedSerializer.Serializer);
        }

        /// <summary>
        /// Reads the sync entry ps[name] = {value, etag}; false when the entry or its value is
        /// missing.
        /// </summary>
        public static bool TryGetSyncValue<T>(this JObject ps, string name, out T value, out string etag)
        {
            value = default(T);
            etag = null;
            var entry = ps[name] as JObject;
            var token = entry?["value"];
            if (token == null || token.Type == JTokenType.Null) return false;
            value = token.Parse<T>();
            etag = entry.Value<string>("etag");
            return true;
        }
    }

    public static class Singleton<T> where T : new()
    {
        public static readonly T Instance = new T();
    }
}
