/*
 * Base for receivers that turn an incoming unicast message into a typed value and publish it.
 * ReceiveMessage asks the subclass's ParseMessage for an optional result, passes it through the
 * overridable ProcessMessage, and pushes it to MessageObservable subscribers. It returns whether
 * anything was parsed. ExtractSyncValue helps subclasses read a named JSON entry that carries
 * "value" and "etag" fields.
 */
namespace Jalvotec.Core
{
    using System;
    using System.Reactive.Subjects;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using SQLite.Net;

    internal abstract class BaseMessageReceiver<TData> : IMessageReceiver
    {
        protected readonly SQLiteConnection _sqlConnection;
        private readonly ISubject<TData> _messageSubject = new Subject<TData>();
        private readonly Newtonsoft.Json.JsonSerializer _nsSerializer = JsonSerializer.SharedSerializer.Serializer;

        protected BaseMessageReceiver(SQLiteConnection sqlConnection)
        {
            _sqlConnection = sqlConnection;
        }

        internal IObservable<TData> MessageObservable
        {
            get { return _messageSubject; }
        }

        protected abstract IOption<TData> ParseMessage(UnicastMessageData message);

        protected virtual TData ProcessMessage(TData parsedMessage)
        {
            return parsedMessage;
        }

        public bool ReceiveMessage(UnicastMessageData message)
        {
            // The return inside the loop means only the first parsed value is published; an empty
            // option skips the loop and returns false.
            foreach (var parsedMessage in ParseMessage(message))
            {
                var processedMessage = ProcessMessage(parsedMessage);
                // Subject.OnNext calls subscribers synchronously, so they run before
                // ReceiveMessage returns.
                _messageSubject.OnNext(processedMessage);
                return true;
            }

            return false;
        }

        protected bool ExtractSyncValue<T>(JObject ps, string name, Action<T, string> action)
            where T : class
        {
            // hasData turns true as soon as the named entry exists and is not null, even if its
            // value then fails to parse and the action never runs.
            var hasData = false;
            foreach (var entry in ps.GetOption(name).NotNull())
            {
                hasData = true;
                foreach (var value in entry["value"].ToOption())
                {
                    foreach (var parsedValue in value.ToObject<T>(_nsSerializer).ToOption())
                    {
                        // The etag is read with the same serializer and handed to the action
                        // together with the parsed value.
                        var theirEtag = entry["etag"].ToObject<string>(_nsSerializer);
                        action(parsedValue, theirEtag);
                    }
                }
            }

            return hasData;
        }
    }
}
