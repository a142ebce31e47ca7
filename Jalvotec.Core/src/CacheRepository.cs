/*
 * Stores any value as a JSON string under a key in a SQLite table of CacheRecord rows, and reads
 * it back by deserializing into the requested type. Both paths run their database call through
 * RunInLockAndMeasure, passing the key as an extra argument.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using SQLite.Net;
using SQLite.Net.Attributes;

namespace Jalvotec.Core
{
    [SQLiteTuple]
    public class CacheRecord
    {
        [PrimaryKey]
        public string Id { get; set; }

        public string Value { get; set; }
    }

    public class CacheRepository : BaseRepository
    {
        public CacheRepository(SQLiteConnection sqlConnection) : base(sqlConnection) {
        }

        public void Save<T>(string key, T value)
        {
            var json = string.Empty;
            // A default value (null, 0 or false) is stored as an empty string and is not
            // serialized.
            if (!Equals(value, default(T))) {
                json = JsonConvert.SerializeObject(value);
            }

            _sqlConnection.RunInLockAndMeasure(() => {
                _sqlConnection.InsertOrReplace(new CacheRecord { Id = key, Value = json });
            }, key);
        }

        public T Load<T>(string key)
        {
            return Load<T>(key, null);
        }

        public T Load<T>(string key, JsonConverter converter) {
            var record = _sqlConnection
                .RunInLockAndMeasure<CacheRecord>(() =>
                    _sqlConnection.Table<CacheRecord>().Where(r => r.Id == key).FirstOrDefault()
                , key);

            // A missing row gives default(T). A stored value that fails to deserialize is also
            // turned into default(T), so callers get the same result for absent data and
            // unreadable data.
            if (record == null)
                return default(T);

            try {
                // When no converter is given, an empty array is passed, so Json.NET's default
                // handling applies.
                var converters = converter != null
                    ? new[] { converter }
                    : new JsonConverter[] { };
                return JsonConvert.DeserializeObject<T>(record.Value, converters);
            } catch (Exception) {
            }
            return default(T);
        }
    }
}
