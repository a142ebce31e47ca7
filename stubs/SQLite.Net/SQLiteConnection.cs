// Replacement for SQLite.Net-PCL and SQLite.Net.Platform.XamarinAndroid, which NuGet does not
// serve here: only the members the core and the app call. Tables are mapped from the public
// properties of a type; the storage itself is a database file handled by Microsoft.Data.Sqlite.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Microsoft.Data.Sqlite;
using SQLite.Net.Attributes;
using SQLite.Net.Interop;

namespace SQLite.Net.Interop
{
    /// <summary>
    /// The device's SQLite binding in the original library; nothing is needed from it here.
    /// </summary>
    public interface ISQLitePlatform
    {
    }
}

namespace SQLite.Net.Platform.XamarinAndroid
{
    public class SQLitePlatformAndroid : ISQLitePlatform
    {
    }
}

namespace SQLite.Net.Attributes
{
    [AttributeUsage(AttributeTargets.Property)]
    public class PrimaryKeyAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class IndexedAttribute : Attribute
    {
    }
}

namespace SQLite.Net
{
    public class SQLiteConnection : IDisposable
    {
        private readonly SqliteConnection _connection;
        private int _transactionDepth;

        public SQLiteConnection(ISQLitePlatform platform, string databasePath)
        {
            // Pooling is off so Close really releases the file, which the caller may delete.
            _connection = new SqliteConnection(new SqliteConnectionStringBuilder
            {
                DataSource = databasePath,
                Pooling = false
            }.ToString());
            _connection.Open();
        }

        public TableQuery<T> Table<T>() where T : new()
        {
            // ReadAll loads every row of the table right here, and Where, OrderBy and Take then
            // filter that list in memory. sqlite-net's TableQuery instead turns those operators
            // into SQL and runs it only when the query is enumerated, so rows written after
            // Table<T>() are seen there but not in this stub.
            return new TableQuery<T>(ReadAll<T>());
        }

        private IEnumerable<T> ReadAll<T>() where T : new()
        {
            var map = TableMap.Get(typeof(T));
            var rows = new List<T>();
            using (var command = _connection.CreateCommand())
            {
                command.CommandText = $"select * from \"{map.Name}\"";
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var row = new T();
                        for (var i = 0; i < reader.FieldCount; i++)
                        {
                            var column = map.Columns.FirstOrDefault(c => c.Name == reader.GetName(i));
                            if (column != null && !reader.IsDBNull(i))
                                column.Property.SetValue(row, column.FromDb(reader.GetValue(i)));
                        }
                        rows.Add(row);
                    }
                }
            }
            return rows;
        }

        public int CreateTable<T>()
        {
            return CreateTable(typeof(T));
        }

        public int CreateTable(Type type)
        {
            var map = TableMap.Get(type);
            var columns = map.Columns.Select(c => $"\"{c.Name}\" {c.SqlType}" + (c.IsPrimaryKey ? " primary key not null" : ""));
            // Where the table already exists, this stub leaves it as it is, so properties added to
            // the type later get no column. sqlite-net's CreateTable instead compares the existing
            // columns and adds the missing ones.
            var result = Execute($"create table if not exists \"{map.Name}\" ({string.Join(", ", columns)})");
            foreach (var column in map.Columns.Where(c => c.IsIndexed))
                Execute($"create index if not exists \"{map.Name}_{column.Name}\" on \"{map.Name}\" (\"{column.Name}\")");
            return result;
        }

        public int InsertOrReplace(object obj)
        {
            // A null object throws here when its type is read. sqlite-net's insert methods return
            // 0 for a null object instead.
            return InsertOrReplace(obj, obj.GetType());
        }

        public int InsertOrReplace(object obj, Type objType)
        {
            var map = TableMap.Get(objType);
            var names = string.Join(", ", map.Columns.Select(c => $"\"{c.Name}\""));
            var places = string.Join(", ", map.Columns.Select((c, i) => "@p" + i));
            return Run($"insert or replace into \"{map.Name}\" ({names}) values ({places})",
                map.Columns.Select(c => c.Property.GetValue(obj)).ToArray());
        }

        /// <summary>
        /// Deletes the row with the object's primary key; a type without one cannot be deleted.
        /// </summary>
        public int Delete(object objectToDelete)
        {
            var map = TableMap.Get(objectToDelete.GetType());
            var pk = map.Columns.FirstOrDefault(c => c.IsPrimaryKey)
                ?? throw new NotSupportedException("Cannot delete " + map.Name + ": it has no PK");
            return Run($"delete from \"{map.Name}\" where \"{pk.Name}\" = @p0", pk.Property.GetValue(objectToDelete));
        }

        public int DeleteAll<T>()
        {
            return Execute($"delete from \"{TableMap.Get(typeof(T)).Name}\"");
        }

        /// <summary>
        /// Each "?" in the statement takes the next argument, in order.
        /// </summary>
        public int Execute(string query, params object[] args)
        {
            var index = 0;
            var sql = args.Length == 0 ? query : string.Concat(query.Select(ch => ch == '?' ? "@p" + index++ : ch.ToString()));
            return Run(sql, args);
        }

        private int Run(string sql, params object[] args)
        {
            using (var command = _connection.CreateCommand())
            {
                command.CommandText = sql;
                for (var i = 0; i < args.Length; i++)
                    command.Parameters.AddWithValue("@p" + i, TableMap.ToDb(args[i]));
                return command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// A nested call joins the outer transaction, which commits or rolls back the whole.
        /// </summary>
        public void RunInTransaction(Action action)
        {
            if (_transactionDepth++ > 0)
            {
                try { action(); }
                finally { _transactionDepth--; }
                return;
            }
            Execute("begin transaction");
            try
            {
                action();
                Execute("commit");
            }
            catch (Exception)
            {
                Execute("rollback");
                throw;
            }
            finally
            {
                _transactionDepth = 0;
            }
        }

        public void Close()
        {
            _connection.Close();
        }

        public void Dispose()
        {
            _connection.Dispose();
        }
    }

    /// <summary>
    /// Rows are read when the query is first enumerated; the operators then run over them.
    /// </summary>
    public class TableQuery<T> : IEnumerable<T>
    {
        private readonly IEnumerable<T> _rows;

        internal TableQuery(IEnumerable<T> rows)
        {
            _rows = rows;
        }

        public TableQuery<T> Where(Expression<Func<T, bool>> predicate)
        {
            return new TableQuery<T>(_rows.Where(predicate.Compile()));
        }

        public TableQuery<T> OrderBy<TValue>(Expression<Func<T, TValue>> orderExpr)
        {
            return new TableQuery<T>(_rows.OrderBy(orderExpr.Compile()));
        }

        public TableQuery<T> Take(int n)
        {
            return new TableQuery<T>(_rows.Take(n));
        }

        public T First()
        {
            return _rows.First();
        }

        public T FirstOrDefault()
        {
            return _rows.FirstOrDefault();
        }

        public IEnumerator<T> GetEnumerator()
        {
            return _rows.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    internal class TableMap
    {
        private static readonly Dictionary<Type, TableMap> Maps = new Dictionary<Type, TableMap>();

        internal string Name;
        internal List<Column> Columns;

        internal static TableMap Get(Type type)
        {
            lock (Maps)
            {
                if (!Maps.TryGetValue(type, out var map))
                {
                    map = new TableMap
                    {
                        Name = type.Name,
                        Columns = type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                            .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0)
                            .Select(p => new Column(p)).ToList()
                    };
                    Maps[type] = map;
                }
                return map;
            }
        }

        internal static object ToDb(object value)
        {
            return value is bool b ? (b ? 1L : 0L) : value ?? DBNull.Value;
        }

        internal class Column
        {
            internal readonly PropertyInfo Property;
            internal readonly string Name;
            internal readonly bool IsPrimaryKey;
            internal readonly bool IsIndexed;
            private readonly Type _type;

            internal Column(PropertyInfo property)
            {
                Property = property;
                Name = property.Name;
                IsPrimaryKey = property.GetCustomAttribute<PrimaryKeyAttribute>() != null;
                IsIndexed = property.GetCustomAttribute<IndexedAttribute>() != null;
                _type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
            }

            internal string SqlType =>
                _type == typeof(string) ? "text"
                : _type == typeof(double) || _type == typeof(float) ? "real"
                : "integer";

            internal object FromDb(object value)
            {
                return _type.IsEnum ? Enum.ToObject(_type, value) : Convert.ChangeType(value, _type);
            }
        }
    }
}
