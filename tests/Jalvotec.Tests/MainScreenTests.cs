using System.Linq;
using Android.App;
using Android.Widget;
using Jalvotec.Core;
using Jalvotec.Droid;
using Xunit;
using static Jalvotec.Tests.ServerFixture;

namespace Jalvotec.Tests
{
    /// <summary>
    /// The launcher screen: the room and people lists, a chat, search.
    /// </summary>
    [Collection("Phone")]
    public class MainScreenTests
    {
        /// <summary>
        /// Reads the nameView text of each row; First throws if a row has none.
        /// </summary>
        private static string[] RowNames(Phone phone, string listId) =>
            AndroidHost.Rows(phone.View<ListView>(listId)).Select(r => AndroidHost.AllViews(r).OfType<TextView>()
                .First(v => v.Id == Resource.Id.nameView).Text).ToArray();

        [Fact]
        public void AppStartsOnTheLauncherWithTheLoginOnTop()
        {
            using var _phone = new Phone();
            // The launcher stays at the bottom of the back stack, with the login screen opened
            // over it.
            var launcher = AndroidHost.BackStack.First();
            Assert.IsType<ConversationsActivity>(launcher);
            Assert.NotNull(launcher.FindViewById(Resource.Id.roomsPage));
            Assert.IsType<LoginActivity>(_phone.Top);
        }

        [Fact]
        public void ListsShowTheDataFilesRoomsAndPeople()
        {
            using var _phone = new Phone();
            _phone.SignIn("anna@example.com", "anna-pass");
            _phone.Until(() => RowNames(_phone, "rosterList").Length == 2, "the rooms show");
            // Sorted before comparing, since the list order is not checked.
            Assert.Equal(new[] { "general", "news" }, RowNames(_phone, "rosterList").OrderBy(n => n));

            _phone.Do("menu showPeople");
            _phone.Until(() => _phone.View<Android.Views.View>("peoplePage").Visibility == Android.Views.ViewStates.Visible, "the people page shows");
            // The people page must hold exactly one list.
            var people = AndroidHost.AllViews(_phone.View<Android.Views.View>("peoplePage")).OfType<ListView>().Single();
            Assert.Equal(new[] { "Bob", "Carol" }, AndroidHost.Rows(people).Select(r => AndroidHost.AllViews(r).OfType<TextView>()
                .First(v => v.Id == Resource.Id.nameView).Text).OrderBy(n => n));
        }

        [Fact]
        public void TappedRoomOpensWithItsHistoryAndASentMessageReachesAnother()
        {
            using var _phone = new Phone();
            // Bob's session signs in off the phone's UI thread, as on another device.
            var bob = _phone.OffThread(() => SignedIn(_phone.Fixture.NewSession(), "bob@example.com", "bob-pass"));
            _phone.SignIn("anna@example.com", "anna-pass");
            _phone.Until(() => RowNames(_phone, "rosterList").Contains("general"), "general shows");

            // The row is chosen by name; the wait above makes sure general is listed.
            _phone.Do("row rosterList " + System.Array.IndexOf(RowNames(_phone, "rosterList"), "general"));
            _phone.Until(() => _phone.Scripts("conversation_history").Contains("Welcome to general"), "the history reaches the page");
            _phone.Do("type messageField hello from the phone");
            _phone.Do("tap send");

            _phone.Until(() => bob.RosterItemManager.GetItemById(General)?.LastMessage?.Text == "hello from the phone", "bob gets the message");
        }

        [Fact]
        public void ChatSwitchedOnScreenShowsItsOwnTyping()
        {
            using var _phone = new Phone();
            var bob = _phone.OffThread(() => SignedIn(_phone.Fixture.NewSession(), "bob@example.com", "bob-pass"));
            _phone.SignIn("anna@example.com", "anna-pass");
            _phone.Until(() => RowNames(_phone, "rosterList").Contains("news"), "news shows");
            _phone.Do("row rosterList " + System.Array.IndexOf(RowNames(_phone, "rosterList"), "news"));
            // From news, the next unread room is general, now shown in the same chat screen.
            _phone.Do("menu nextUnread");
            Assert.Equal("general", _phone.View<TextView>("titleText").Text);

            // Bob types in general only after the switch, so the typing shown belongs to the chat
            // now on screen.
            _phone.OffThread(() =>
            {
                WaitUntil(() => bob.RosterItemManager.GetItemById(General) != null, "bob's roster holds general");
                bob.OpenChat(General);
                bob.GetChatById(General).SendTyping("hi");
                return bob;
            });

            _phone.Until(() => _phone.View<TextView>("typingNames")?.Text == "Bob", "bob's typing shows");
        }

        [Fact]
        public void FilterLeavesTheMatchingRoomsAndAnEmptyOneShowsAll()
        {
            using var _phone = new Phone();
            _phone.SignIn("anna@example.com", "anna-pass");
            _phone.Until(() => RowNames(_phone, "rosterList").Length == 2, "the rooms show");

            _phone.Do("menu rosterSearch");
            _phone.Do("type rosterSearch gen");
            Assert.Equal(new[] { "general" }, RowNames(_phone, "rosterList"));

            // Typing nothing empties the filter, and every room shows again.
            _phone.Do("type rosterSearch");
            Assert.Equal(2, RowNames(_phone, "rosterList").Length);
        }

        [Fact]
        public void NextUnreadOpensTheUnreadRoomThenLeavesTheScreenAsItIs()
        {
            using var _phone = new Phone();
            _phone.SignIn("anna@example.com", "anna-pass");
            _phone.Until(() => _phone.Session.RosterItemManager.GetItemById(General)?.UnreadCount > 0, "general has an unread message");

            _phone.Do("menu nextUnread");
            Assert.Equal("general", _phone.View<TextView>("titleText").Text);
            // Opening the room marks it read.
            _phone.Until(() => _phone.Session.RosterItemManager.GetItemById(General).UnreadCount == 0, "general is read");

            // Two steps back return to the room list; with nothing unread, the next action leaves
            // it there.
            _phone.Do("back");
            _phone.Do("back");
            _phone.Do("menu nextUnread");
            Assert.Equal("Rooms", _phone.View<TextView>("genericTitle").Text);
        }

        [Fact]
        public void ChatSearchFindsAMessage()
        {
            using var _phone = new Phone();
            _phone.SignIn("anna@example.com", "anna-pass");
            _phone.Until(() => RowNames(_phone, "rosterList").Contains("general"), "general shows");
            _phone.Do("row rosterList " + System.Array.IndexOf(RowNames(_phone, "rosterList"), "general"));
            _phone.Do("menu chatSearch");
            _phone.Until(() => _phone.Top is ChatSearchActivity, "the search opens");

            _phone.Do("type chat_searchInput welcome");

            // The result must reach the search page's script with its text as stored.
            _phone.Until(() => _phone.Scripts("chat_searchWebView").Contains("★Welcome☆ to general"), "the result reaches the page");
        }
    }
}
