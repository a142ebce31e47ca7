using System.IO;
using System.Linq;
using Android.App;
using Android.Widget;
using Jalvotec.Core;
using Jalvotec.Droid;
using Dialog = Jalvotec.Core.Dialog;
using Xunit;
using static Jalvotec.Tests.ServerFixture;

namespace Jalvotec.Tests
{
    /// <summary>
    /// Noise level, adding a room or people, push notifications, upload and photo, on the Device.
    /// </summary>
    [Collection("Phone")]
    public class LastJobsTests
    {
        private static Phone InRoom(string roomName)
        {
            var phone = new Phone();
            phone.SignIn("anna@example.com", "anna-pass");
            phone.Until(() => AndroidHost.AllViews(AndroidHost.ScreenRoot).OfType<TextView>().Any(v => v.Text == roomName), roomName + " shows");
            phone.Do("tap " + roomName);
            phone.Until(() => phone.View<EditText>("messageField") != null, "the chat opens");
            return phone;
        }

        private static bool Shows(string text) => AndroidHost.AllViews(AndroidHost.ScreenRoot).OfType<TextView>().Any(v => v.Text == text);

        [Fact]
        public void NoiseLevelIsSetForTheRoom()
        {
            using var phone = InRoom("general");
            phone.Do("menu noiseLevel");
            phone.Do("tap Watch: see unread counts");

            var general = (Forum)phone.Session.RosterItemManager.GetItemById(General);
            phone.Until(() => general.NoiseLevelInfo.Value == NoiseLevel.Watch, "the level is set");
            Assert.False(general.NoiseLevelInfo.IsInherited);
        }

        [Fact]
        public void AddedRoomNeedsANameAndJoinsTheList()
        {
            using var phone = new Phone();
            phone.SignIn("anna@example.com", "anna-pass");
            phone.Do("menu addNewRoom");
            phone.Do("tap orgDone");
            Assert.Contains(AndroidHost.Toasts, t => t.Text == "Please name the room.");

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
            Assert.Contains(AndroidHost.Toasts, t => t.Text == "Please enter valid email addresses.");

            phone.Do("type peopleEmails dave@example.com");
            phone.Do("tap orgDone");

            phone.Until(() => phone.Top is ConversationsActivity && phone.Session.RosterItemManager.GetItemById(
                phone.Fixture.Server.State.AccountIdByEmail("dave@example.com") ?? "") is Dialog, "dave joins the people");
        }

        [Fact]
        public void PushRegistersAndItsNotificationOpensTheRoomOrIsSwipedAway()
        {
            using var phone = new Phone();
            var bob = phone.OffThread(() => SignedIn(phone.Fixture.NewSession(), "bob@example.com", "bob-pass"));
            phone.SignIn("anna@example.com", "anna-pass");
            Assert.Contains(AndroidHost.ExternalRequests, r => r.Intent.Action == "com.google.android.c2dm.intent.REGISTER");
            phone.Do("register token-1");
            phone.Until(() => (bob.RosterItemManager.GetItemById(Anna) as Dialog)?.HasMobile == true, "the push token reaches the server");

            phone.Do("push " + News + " Carol false first news");
            phone.Do("notification swipe");
            Assert.Null(UnreadMessageCollection.GetNotificationDescriptionForAllMessages());

            phone.Do("push " + General + " Bob false lunch?");
            Assert.Equal("Bob: lunch?", AndroidHost.Notifications.Values.Single().ContentText);
            phone.Do("notification tap");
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
            phone.Until(() => phone.View<EditText>("messageField").Text.Contains("/notes.txt"), "the file's url lands in the field");

            var photo = Path.Combine(phone.Folder, "shot.jpg");
            File.WriteAllBytes(photo, new byte[] { 0xff, 0xd8, 0xff, 0xd9 });
            phone.Do("type messageField ");
            phone.Do("tap messageMenu");
            phone.Do("tap messageMenuTakePhoto");
            phone.Do("camera " + photo);
            phone.Until(() => phone.View<EditText>("messageField").Text.Contains(".jpg"), "the photo's url lands in the field");
        }
    }
}
