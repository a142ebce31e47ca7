/*
 * Checks how Session prepares and keeps its settings database: stamping the version, wiping the
 * folder on a version mismatch while keeping the cookie, clearing tuple tables, dropping a failed
 * buffered write, and moving old-layout cookie settings. Each test gets its own temp folder. The
 * Session points at a port with nothing listening, so only the local storage steps take effect.
 * Rows are seeded or inspected through SQLite.Net, and counted through a separate
 * Microsoft.Data.Sqlite connection. Dispose deactivates whichever Session a test started.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using Jalvotec.Core;
using Jalvotec.Core.Migration;
using Microsoft.Data.Sqlite;
using SQLite.Net;
using SQLite.Net.Platform.XamarinAndroid;
using Xunit;

namespace Jalvotec.Tests
{
    /// <summary>
    /// The rules the storage path rests on, through Session as the app creates it.
    /// </summary>
    public class StorageTests : IDisposable
    {
        // Nothing listens on the discard port, so a stored cookie's session check fails at once.
        private const string ClosedServer = "http://127.0.0.1:9";
        /// <summary>
        /// The folder is not created here; it appears only when OpenDatabase or Session creates it.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "jalvotec-" + Guid.NewGuid().ToString("N"));
        private Session _session;

        private string DatabasePath => Path.Combine(_folder, "settings.db");

        /// <summary>
        /// The Session is kept in _session so Dispose can deactivate it.
        /// </summary>
        private Session StartSession() =>
            _session = new Session(new TestPlatform(), ClosedServer, "ws://127.0.0.1:9/ws", DatabasePath, 1);

        private SQLiteConnection OpenDatabase()
        {
            // Tests that seed rows before any Session exists need the folder first.
            // CreateDirectory does nothing when the folder is already there.
            Directory.CreateDirectory(_folder);
            return new SQLiteConnection(new SQLitePlatformAndroid(), DatabasePath);
        }

        /// <summary>
        /// Seeded rows hold a serialized Cookie in the same JSON form that the later checks
        /// deserialize.
        /// </summary>
        private static string CookieJson() =>
            JsonSerializer.SharedSerializer.Serialize(new Cookie("sid", "secret", "/", "127.0.0.1"));

        private long Count(string table)
        {
            // With pooling off, disposing the connection releases the file instead of keeping a
            // pooled handle on it.
            using var connection = new SqliteConnection("Data Source=" + DatabasePath + ";Pooling=False");
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = $"select count(*) from \"{table}\"";
            // SQLite returns count(*) as a 64-bit integer, so the scalar is unboxed as long.
            return (long)command.ExecuteScalar();
        }

        public void Dispose()
        {
            if (_session != null) _session.IsActive = false;
        }

        [Fact]
        public void NewDatabaseGetsTheVersion()
        {
            StartSession();
            using var db = OpenDatabase();
            Assert.Equal(Configuration.VERSION, db.Table<VersionRecord>().First().Version);
        }

        [Fact]
        public void OtherVersionWipesTheFolderButKeepsTheCookie()
        {
            using (var db = OpenDatabase())
            {
                db.CreateTable<VersionRecord>();
                // The version is seeded as "0.9" so that, with a differing Configuration.VERSION,
                // Session takes the wipe path.
                db.InsertOrReplace(new VersionRecord { Version = "0.9" });
                db.CreateTable<CookieRecord>();
                db.InsertOrReplace(new CookieRecord { Id = "s1", AccountId = "a1", CookieJson = CookieJson() });
                db.CreateTable<DraftRecord>();
                db.InsertOrReplace(new DraftRecord { ChatId = "r1", Text = "draft" });
                db.Close();
            }
            // A file outside the database shows the wipe covers the whole folder, not only
            // settings.db.
            File.WriteAllText(Path.Combine(_folder, "stale.txt"), "x");

            StartSession();

            Assert.False(File.Exists(Path.Combine(_folder, "stale.txt")));
            using var check = OpenDatabase();
            Assert.Equal(Configuration.VERSION, check.Table<VersionRecord>().First().Version);
            var cookie = check.Table<CookieRecord>().Single();
            Assert.Equal(("s1", "a1"), (cookie.Id, cookie.AccountId));
            // The cookie keeps its id and account, but the draft table is emptied, so only the
            // cookie row is carried across the wipe.
            Assert.Empty(check.Table<DraftRecord>());
        }

        [Fact]
        public void ClearDatabaseEmptiesEveryTupleTable()
        {
            var session = StartSession();
            using (var db = OpenDatabase())
            {
                // The tables already exist because the Session has just started on this folder, so
                // rows are inserted without CreateTable.
                db.InsertOrReplace(new DraftRecord { ChatId = "r1", Text = "draft" });
                db.InsertOrReplace(new OTRChatRecord { OTRChatId = "r1" });
                db.Close();
            }

            session.ClearDatabase();

            // Inherited attributes also count here, and the type name is used as the table name in
            // Count.
            var tupleTypes = typeof(Session).Assembly.GetTypes()
                .Where(t => t.GetCustomAttributes(typeof(SQLiteTupleAttribute), true).Any()).ToList();
            // Without this check, an empty type list would let Assert.All pass without checking
            // anything.
            Assert.Contains(tupleTypes, t => t == typeof(DraftRecord));
            Assert.All(tupleTypes, t => Assert.Equal(0, Count(t.Name)));
        }

        [Fact]
        public void FailedBufferedWriteIsDroppedAndTheNextIsWritten()
        {
            using var db = OpenDatabase();
            db.CreateTable<DraftRecord>();
            db.InsertOrReplace(new DraftRecord { ChatId = "r1", Text = "draft" });
            var writer = new BufferedDatabaseWriter(db);

            // The first batch runs at once and breaks the primary key.
            Assert.ThrowsAny<Exception>(() => writer.EnqueueAction(c =>
                c.Execute("insert into \"DraftRecord\" (\"ChatId\", \"Text\") values (?, ?)", "r1", "again")));
            // After the failed batch, this second batch must still be written. Two rows, the
            // seeded r1 and r2, show the failed insert left nothing behind.
            writer.EnqueueAction(c => c.InsertOrReplace(new DraftRecord { ChatId = "r2", Text = "next" }));

            ServerFixture.WaitUntil(() => Count("DraftRecord") == 2, "the next batch is written");
        }

        [Fact]
        public void OlderLayoutCookieIsMigrated()
        {
            // In the old layout, cookies are stored as a JSON array, here holding one cookie,
            // under the "cookies" setting. The session id and account sit under "session".
            var cookies = "[" + CookieJson() + "]";
            using (var db = OpenDatabase())
            {
                db.CreateTable<Setting>();
                db.InsertOrReplace(new Setting { Name = "session", Json = "{\"id\":\"s7\",\"account_id\":\"a7\"}" });
                db.InsertOrReplace(new Setting { Name = "cookies", Json = cookies });
                db.Close();
            }

            StartSession();

            using var check = OpenDatabase();
            var cookie = check.Table<CookieRecord>().Single();
            // The migrated row takes its id and account from the "session" setting and its cookie
            // JSON from the array element, which still deserializes to the same value.
            Assert.Equal(("s7", "a7"), (cookie.Id, cookie.AccountId));
            Assert.Equal("secret", JsonSerializer.SharedSerializer.Deserialize<Cookie>(cookie.CookieJson).Value);
        }
    }
}
