using System;
using System.Collections.Generic;
using SQLite.Net;
using SQLite.Net.Attributes;

namespace Jalvotec.Core
{
    /// <summary>
    /// Marks a type that gets its own database table; Session creates and drops every such table.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class SQLiteTupleAttribute : Attribute
    {
    }

    /// <summary>
    /// Base for repositories that share the session's connection, which callers lock.
    /// </summary>
    public abstract class BaseRepository
    {
        protected readonly SQLiteConnection _sqlConnection;

        protected BaseRepository(SQLiteConnection sqlConnection)
        {
            _sqlConnection = sqlConnection;
        }
    }

    /// <summary>
    /// One stored session cookie with the session and account it belongs to. The cookie itself is
    /// the key, so a login that sets several cookies keeps them all.
    /// </summary>
    [SQLiteTuple]
    public class CookieRecord
    {
        public string Id { get; set; }

        public string AccountId { get; set; }

        [PrimaryKey]
        public string CookieJson { get; set; }
    }

    /// <summary>
    /// An outgoing message kept until the server's copy of it arrives; Order is its creation time.
    /// </summary>
    [SQLiteTuple]
    public class PendingMessageRecord
    {
        public PendingMessageRecord()
        {
            Order = DateTime.UtcNow.Ticks;
        }

        [PrimaryKey]
        public string Id { get; set; }

        public string Content { get; set; }

        public long Order { get; set; }
    }

    /// <summary>
    /// The unsent input of one chat and its caret position.
    /// </summary>
    [SQLiteTuple]
    public class DraftRecord
    {
        [PrimaryKey]
        public string ChatId { get; set; }

        public string Text { get; set; }

        public int CaretPosition { get; set; }
    }

    public static class SQLiteConnectionExtensions
    {
        /// <summary>
        /// The static type picks the table, so a subclass instance still goes to T's table.
        /// </summary>
        public static int InsertOrReplaceTyped<T>(this SQLiteConnection connection, T item)
        {
            return connection.InsertOrReplace(item, typeof(T));
        }

        public static void InsertOrReplaceAllTyped<T>(this SQLiteConnection connection, IEnumerable<T> items)
        {
            connection.RunInTransaction(() =>
            {
                foreach (var item in items)
                    connection.InsertOrReplaceTyped(item);
            });
        }
    }
}
