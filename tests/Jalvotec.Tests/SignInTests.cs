/*
 * Drives sign-in, reconnect, sign-out and roster sync through Session against the class-wide
 * ServerFixture, with a fresh folder per test unless a reconnect needs a shared one. State is read
 * by polling: Latest takes the current value of a roster observable, and WaitUntil repeats until
 * the rosters or the server's socket counts reach the expected shape. One test builds and disposes
 * its own server instead of the shared one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Jalvotec.Core;
using Xunit;
using static Jalvotec.Tests.ServerFixture;

namespace Jalvotec.Tests
{
    /// <summary>
    /// Sign-in, connect and sync through Session against the server.
    /// </summary>
    public class SignInTests : IClassFixture<ServerFixture>
    {
        private readonly ServerFixture _fixture;

        public SignInTests(ServerFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>
        /// Subscribes and disposes at once, so it only sees a value the observable pushes during
        /// Subscribe. With none pushed it returns an empty list, so a Count check fails and
        /// WaitUntil keeps polling.
        /// </summary>
        private static IReadOnlyList<T> Latest<T>(IObservable<IReadOnlyList<T>> items)
        {
            IReadOnlyList<T> latest = null;
            items.Subscribe(x => latest = x).Dispose();
            return latest ?? new List<T>();
        }

        [Fact]
        public void WrongPasswordIsBadCredentials()
        {
            var session = _fixture.NewSession();
            Assert.Equal(LoginError.BadCredentials, Login(session, "anna@example.com", "nope"));
            Assert.False(session.IsLoggedIn);
        }

        [Fact]
        public void RostersHoldTheDataFilesRoomsPeopleAndTeams()
        {
            var session = SignedIn(_fixture.NewSession(), "anna@example.com", "anna-pass");
            // Both counts must reach two before the names are compared; the names alone could be
            // read while the rosters are still filling.
            WaitUntil(() => Latest(session.ForumsRoster.Items).Count == 2 && Latest(session.DialogsRoster.Items).Count == 2, "the rosters fill");

            // Names are sorted, so roster order does not matter here. The teams below are not
            // sorted, so their roster order is checked as well.
            Assert.Equal(new[] { "general", "news" }, Latest(session.ForumsRoster.Items).Select(f => f.Name).OrderBy(n => n));
            Assert.Equal(new[] { "Bob", "Carol" }, Latest(session.DialogsRoster.Items).Select(d => d.Name).OrderBy(n => n));
            Assert.Equal(new[] { "Acme", "Example" }, Latest(session.TeamsRoster.Teams).Select(t => t.Name));
            var general = (Forum)session.RosterItemManager.GetItemById(General);
            Assert.Equal(("Ex", 1L), (general.Team.ShortName, general.UnreadCount));
        }

        [Fact]
        public void SecondSessionOnTheFolderReconnectsWithTheStoredCookie()
        {
            var folder = _fixture.NewFolder();
            var first = SignedIn(_fixture.NewSession(folder), "bob@example.com", "bob-pass");
            // The first session must finish syncing before it is deactivated, so its cookie is
            // already stored in the shared settings.db.
            WaitUntil(() => first.RosterItemManager.GetItemById(Secret) != null, "the first session syncs");
            first.IsActive = false;

            // No Login is made here: the second session can only connect through the cookie the
            // first one left in the folder. A SocketCount of one shows that it connected.
            var second = _fixture.NewSession(folder);

            WaitUntil(() => second.IsLoggedIn && _fixture.Server.State.SocketCount(Bob) == 1, "the second session connects");
            WaitUntil(() => second.RosterItemManager.GetItemById(Secret) != null, "the second session syncs");
        }

        [Fact]
        public void SessionTheServerDroppedSignsOut()
        {
            var folder = _fixture.NewFolder();
            var first = SignedIn(_fixture.NewSession(folder), "carol@acme.example", "carol-pass");
            first.IsActive = false;
            // The server drops carol's sessions after the first Session stops, so the cookie left
            // in the folder is no longer valid. Either the LoggedOut event or the signed-out state
            // ends the wait.
            _fixture.Server.State.DropSessionsOf(Carol);
            var second = _fixture.NewSession(folder);
            var loggedOut = false;
            second.LoggedOut += () => loggedOut = true;

            WaitUntil(() => loggedOut || !second.IsLoggedIn && second.RosterItemManager.CurrentAccount == null, "the session signs out");
            Assert.False(second.IsLoggedIn);
        }

        [Fact]
        public void SignOutWhileReconnectingEndsTheReconnect()
        {
            using var fixture = new ServerFixture();
            var session = SignedIn(fixture.NewSession(), "carol@acme.example", "carol-pass");
            WaitUntil(() => fixture.Server.State.SocketCount(Carol) == 1, "carol is connected");
            fixture.Server.State.DropSessionsOf(Carol);
            WaitUntil(() => fixture.Server.State.SocketCount(Carol) == 0, "the server drops the socket");
            // Gives the session time to notice the lost socket, so the Logout below falls inside
            // the reconnect delay.
            Thread.Sleep(500);

            session.Logout();
            // The reconnect, three seconds after the loss, finds no cookie.
            Thread.Sleep(3500);

            Assert.False(session.IsLoggedIn);
        }

        [Fact]
        public void CollapsedTeamHidesItsRooms()
        {
            var session = SignedIn(_fixture.NewSession(), "anna@example.com", "anna-pass");
            WaitUntil(() => Latest(session.ForumsRoster.Items).Count == 2, "the rooms arrive");
            var acme = Latest(session.TeamsRoster.Teams).Single(t => t.Id == Acme);

            // In this data news is the Acme room, so collapsing Acme leaves only general in the
            // forums roster.
            session.TeamsRoster.ToggleTeamCollapsed(acme);

            WaitUntil(() => Latest(session.ForumsRoster.Items).Select(f => f.Name).SequenceEqual(new[] { "general" }), "news leaves the list");
            Assert.True(acme.IsCollapsed);
        }
    }
}
