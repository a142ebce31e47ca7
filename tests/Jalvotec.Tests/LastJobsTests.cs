/*
 * Runs the Android chat screens through a Phone: mentions, links, paging back through history, the
 * noise level, new rooms and people, push notifications and uploads. Most tests start from InRoom,
 * which signs Anna in and opens a room; the results are read from the views, from the requests the
 * app sends outside, and from the server. Second sessions and blocking waits run through
 * OffThread. The Phone collection keeps these tests from running alongside the other Phone tests.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Widget;
using Jalvotec.Core;
using Jalvotec.Droid;
using Dialog = Jalvotec.Core.Dialog;
using Xunit;
using static Jalvotec.Tests.ServerFixture;

namespace Jalvotec.Tests
{
    /// <summary>
    /// Mentions, links and older history in a chat, noise level, adding a room or people, push
    /// notifications, upload and photo, on the Device.
    /// </summary>
    [Collection("Phone")]
    public class LastJobsTests
    {
        /// <summary>
        /// The optional phone lets a caller prepare data before Anna signs in; the wait on the room
        /// name comes first, since the list fills only after sign-in.
        /// </summary>
        private static Phone InRoom(string roomName, Phone phone = null)
        {
            phone = phone ?? new Phone();
            phone.SignIn("anna@example.com", "anna-pass");
            phone.Until(() => AndroidHost.AllViews(AndroidHost.ScreenRoot).OfType<TextView>().Any(v => v.Text == roomName), roomName + " shows");
            phone.Do("tap " + roomName);
            phone.Until(() => phone.View<EditText>("messageField") != null, "the chat opens");
            return phone;
        }

        /// <summary>
        /// Matches whole texts only, across every TextView on the screen.
        /// </summary>
        private static bool Shows(string text) => AndroidHost.AllViews(AndroidHost.ScreenRoot).OfType<TextView>().Any(v => v.Text == text);

        [Fact]
        public void PickedMentionFillsInTheNameAndTheSentMessageCarriesIt()
        {
            using var phone = InRoom("general");
            phone.Do("type messageField thanks @Bo");
            // Tapping the offered name replaces the partial "@Bo" with "@Bob" and adds a space.
            phone.Do("tap Bob");
            Assert.Equal("thanks @Bob ", phone.View<EditText>("messageField").Text);

            phone.Do("tap send");

            // The server stores the mention as "@" followed by Bob's account id, not the shown
            // name.
            phone.Until(() => phone.Fixture.Server.State.HistoryJson(General).Contains("thanks @" + Bob), "the mention reaches the server");
        }

        [Fact]
        public void LinkInTheChatOpensInTheBrowserOrIsCopiedOrShared()
        {
            using var phone = InRoom("general");
            const string url = "http://example.com/page";
            // Opening a link in the history must leave the app as a view request for the same url.
            phone.Do("open conversation_history " + url);
            Assert.Contains(AndroidHost.ExternalRequests, r => r.Intent.Action == Intent.ActionView && r.Intent.Data.ToString() == url);

            // Each long press opens the link's context menu again, since picking an item closes
            // it.
            phone.Do("longpress conversation_history " + url);
            phone.Do("context Copy link");
            Assert.Equal(url, AndroidHost.Clipboard);

            phone.Do("longpress conversation_history " + url);
            phone.Do("context Share link");
            Assert.Contains(AndroidHost.ExternalRequests, r => r.Intent.Action == Intent.ActionSend && r.Intent.GetStringExtra(Intent.ExtraText) == url);
        }

        [Fact]
        public void ScrollingToTheTopLoadsTheOlderPage()
        {
            using var phone = new Phone();
            // Bob's thirty messages are written before Anna opens the room, so the newest page
            // holds only them and the welcome lies on an older page.
            phone.OffThread(() =>
            {
                var bob = SignedIn(phone.Fixture.NewSession(), "bob@example.com", "bob-pass");
                WaitUntil(() => bob.RosterItemManager.GetItemById(General) != null, "bob's roster holds general");
                bob.OpenChat(General);
                for (var i = 1; i <= 30; i++)
                    bob.GetChatById(General).SendMessage("later " + i, MessageType.Text, null);
                WaitUntil(() => phone.Fixture.Server.State.HistoryJson(General).Contains("later 30"), "the server holds bob's messages");
                return bob;
            });
            InRoom("general", phone);
            phone.Until(() => phone.Scripts("conversation_history").Contains("later 30"), "the newest page shows");
            Assert.DoesNotContain("Welcome to general", phone.Scripts("conversation_history"));

            // Scrolling the history to position 0 is what asks for the older page.
            phone.Do("scroll conversation_history 0");

            phone.Until(() => phone.Scripts("conversation_history").Contains("Welcome to general"), "the older page shows");
        }

        [Fact]
        public void NoiseLevelIsSetForTheRoom()
        {
            using var phone = InRoom("general");
            phone.Do("menu noiseLevel");
            phone.Do("tap Watch: see unread counts");

            // The room is cast to Forum to read its noise level.
            var general = (Forum)phone.Session.RosterItemManager.GetItemById(General);
            phone.Until(() => general.NoiseLevelInfo.Value == NoiseLevel.Watch, "the level is set");
            // IsInherited false shows the level was set on the room itself, not taken from a
            // default.
            Assert.False(general.NoiseLevelInfo.IsInherited);
        }

        [Fact]
        public void AddedRoomNeedsANameAndJoinsTheList()
        {
            using var phone = new Phone();
            phone.SignIn("anna@example.com", "anna-pass");
            phone.Do("menu addNewRoom");
            // A room without a name is refused on the device with a toast, so the check needs no
            // wait.
            phone.Do("tap orgDone");
            Assert.Contains(AndroidHost.Toasts, t => t.Text == "Please name the room.");

            // Picks the team, names the room and adds Bob as a member before finishing.
            phone.Do("row orgTeam 1");
            phone.Do("type roomName plans");
            phone.Do("tap roomMembers");
            phone.Do("tap Bob");
            phone.Do("tap Confirm");
            phone.Do("tap orgDone");

            phone.Until(() => phone.Top is ConversationsActivity && Shows("plans"), "the room joins the list");
        }

        [Fact]
        public void InvitedPeopleNeedValidEmailsAndJoinTheList()
        {
            using var phone = new Phone();
            phone.SignIn("anna@example.com", "anna-pass");
            phone.Do("menu showPeople");
            phone.Do("menu addNewPeople");
            phone.Do("type peopleEmails dave-at-example");
            phone.Do("tap orgDone");
            // An address without "@" is refused with a toast before anything is sent.
            Assert.Contains(AndroidHost.Toasts, t => t.Text == "Please enter valid email addresses.");

            phone.Do("type peopleEmails dave@example.com");
            phone.Do("tap orgDone");

            // AccountIdByEmail gives null until the invite creates Dave's account, and ?? "" keeps
            // the lookup going; the item found must be a Dialog.
            phone.Until(() => phone.Top is ConversationsActivity && phone.Session.RosterItemManager.GetItemById(
                phone.Fixture.Server.State.AccountIdByEmail("dave@example.com") ?? "") is Dialog, "dave joins the people");
        }

        [Fact]
        public void PushRegistersAndItsNotificationOpensTheRoomOrIsSwipedAway()
        {
            using var phone = new Phone();
            // Bob's session watches Anna's dialog entry to see her push token arrive.
            var bob = phone.OffThread(() => SignedIn(phone.Fixture.NewSession(), "bob@example.com", "bob-pass"));
            phone.SignIn("anna@example.com", "anna-pass");
            // Signing in asks the device to register for push messages.
            Assert.Contains(AndroidHost.ExternalRequests, r => r.Intent.Action == "com.google.android.c2dm.intent.REGISTER");
            phone.Do("register token-1");
            phone.Until(() => (bob.RosterItemManager.GetItemById(Anna) as Dialog)?.HasMobile == true, "the push token reaches the server");

            // A push for news followed by a swipe must leave no pending notification description.
            phone.Do("push " + News + " Carol false first news");
            phone.Do("notification swipe");
            Assert.Null(UnreadMessageCollection.GetNotificationDescriptionForAllMessages());

            phone.Do("push " + General + " Bob false lunch?");
            // The notification text is the sender, a colon and the message, e.g. "Bob: lunch?".
            Assert.Equal("Bob: lunch?", AndroidHost.Notifications.Values.Single().ContentText);
            phone.Do("notification tap");
            // Tapping the notification opens general and clears the pending messages.
            phone.Until(() => phone.Session.GetChatById(General) != null && phone.View<EditText>("messageField") != null, "general opens");
            Assert.Null(UnreadMessageCollection.GetNotificationDescriptionForAllMessages());
        }

        [Fact]
        public void PickedFileAndPhotoAreUploadedAndTheirUrlsLandInTheField()
        {
            using var phone = InRoom("news");
            Directory.CreateDirectory(phone.Folder);
            var file = Path.Combine(phone.Folder, "notes.txt");
            File.WriteAllText(file, "file body");
            phone.Do("tap messageMenu");
            phone.Do("tap messageMenuUpload");
            phone.Do("file " + file);
            // The file's url is checked by its name at the end of the path.
            phone.Until(() => phone.View<EditText>("messageField").Text.Contains("/notes.txt"), "the file's url lands in the field");

            var photo = Path.Combine(phone.Folder, "shot.jpg");
            File.WriteAllBytes(photo, new byte[] { 0xff, 0xd8, 0xff, 0xd9 });
            // Empties the field so the file's url does not stay there when the photo's url is
            // checked.
            phone.Do("type messageField ");
            phone.Do("tap messageMenu");
            phone.Do("tap messageMenuTakePhoto");
            phone.Do("camera " + photo);
            phone.Until(() => phone.View<EditText>("messageField").Text.Contains(".jpg"), "the photo's url lands in the field");
        }

        [Fact]
        public void CanceledUploadHidesItsDialogAndSendsNothing()
        {
            using var phone = InRoom("news");
            Directory.CreateDirectory(phone.Folder);
            var file = Path.Combine(phone.Folder, "slow.bin");
            // A named pipe makes the upload read the file only as fast as the writer below fills
            // it.
            Process.Start("mkfifo", file).WaitForExit();
            // Written slowly, so the upload outlasts a command, and within the pipe's buffer.
            var writer = Task.Run(() =>
            {
                using var stream = new FileStream(file, FileMode.Open, FileAccess.Write, FileShare.Read);
                // Twelve writes of 4096 bytes, 200 ms apart: 49152 bytes over about 2.4 s.
                for (var i = 0; i < 12; i++) { stream.Write(new byte[4096]); stream.Flush(); Thread.Sleep(200); }
            });
            phone.Do("tap messageMenu");
            phone.Do("tap messageMenuUpload");
            phone.Do("file " + file);
            // The upload dialog is open while the pipe is still being written.
            Assert.NotEmpty(AndroidHost.Dialogs);

            // Back cancels the running upload.
            phone.Do("back");

            phone.Until(() => writer.IsCompleted, "the file is written");
            // After the writer ends, one more second passes so a late upload result would have had
            // time to show.
            phone.Do("wait 1");
            Assert.Empty(AndroidHost.Dialogs);
            // The canceled upload leaves no url in the field.
            Assert.Equal("", phone.View<EditText>("messageField").Text);
        }
    }
}
