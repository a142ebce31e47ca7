/*
 * Starts one in-process server from test-data.json when the fixture is built and hands out
 * Sessions against it. Each Session gets a fresh temp folder unless one is passed, so Sessions
 * given the same folder share one settings.db. The static helpers turn Session's event-driven
 * sign-in into a blocking call and poll conditions. Both give up after 20 seconds and fail the
 * test through xUnit asserts. Dispose stops the server.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Jalvotec.Core;
using Jalvotec.Server;
using Xunit;

namespace Jalvotec.Tests
{
    /// <summary>
    /// A server started in-process on a free loopback port with the tests' data, and Sessions
    /// against it, each in its own folder unless one is given.
    /// </summary>
    public class ServerFixture : IDisposable
    {
        public const string Anna = "a100000000000001", Bob = "b200000000000002", Carol = "c300000000000003";
        public const string Example = "e100000000000001", Acme = "e200000000000002";
        public const string General = "f100000000000001", Secret = "f200000000000002", News = "f300000000000003";

        /// <summary>
        /// The server starts as the fixture is constructed, so a missing test-data.json fails
        /// construction with a file-not-found exception.
        /// </summary>
        public readonly JalvotecServer Server = JalvotecServer.Start(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "test-data.json")));

        /// <summary>
        /// Only builds the path and creates nothing. The "N" format gives 32 hex digits without
        /// dashes, so each call names a distinct folder.
        /// </summary>
        public string NewFolder() => Path.Combine(Path.GetTempPath(), "jalvotec-" + Guid.NewGuid().ToString("N"));

        public Session NewSession(string folder = null) =>
            new Session(new TestPlatform(), Server.BaseUrl, Server.WebSocketUrl, Path.Combine(folder ?? NewFolder(), "settings.db"), 3);

        /// <summary>
        /// Signs in and waits for LoginFinished; null means success.
        /// </summary>
        public static LoginError? Login(Session session, string email, string password)
        {
            // The handler is attached before Login, so an event raised at once is still caught.
            // TrySetResult ignores any later raise.
            var done = new TaskCompletionSource<LoginError?>();
            Action<LoginError?> handler = e => done.TrySetResult(e);
            session.LoginFinished += handler;
            session.Login(email, password);
            Assert.True(done.Task.Wait(TimeSpan.FromSeconds(20)), "LoginFinished was not raised");
            session.LoginFinished -= handler;
            return done.Task.Result;
        }

        public static Session SignedIn(Session session, string email, string password)
        {
            Assert.Null(Login(session, email, password));
            return session;
        }

        /// <summary>
        /// The condition is checked before the first sleep, so one that already holds returns at
        /// once. Unlike Phone.Until, this blocks the calling thread and pumps no UI queue.
        /// </summary>
        public static void WaitUntil(Func<bool> condition, string what)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(20), "timed out waiting until " + what);
                Thread.Sleep(50);
            }
        }

        public void Dispose() => Server.Dispose();
    }
}
