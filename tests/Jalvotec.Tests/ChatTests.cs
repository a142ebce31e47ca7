/*
 * Tests chat traffic in the core library without any screens: Sessions from the shared
 * ServerFixture sign in, open chats and exchange messages, and the tests wait for each effect to
 * appear in a chat's history or in the server's state. One fixture serves every test in the class,
 * so tests that start a second session over stored data ask for a folder of their own. OpenChat is
 * the common path: it waits for the roster, opens the chat and asks for its history. Server state
 * is read through HistoryJson and SocketCount.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using Jalvotec.Core;
using Xunit;
using static Jalvotec.Tests.ServerFixture;

namespace Jalvotec.Tests
{
    /// <summary>
    /// Chat traffic through two Sessions, Anna's and Bob's, in the room they share.
    /// </summary>
    public class ChatTests : IClassFixture<ServerFixture>
    {
        private readonly ServerFixture _fixture;

        public ChatTests(ServerFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>
        /// The roster must hold the chat before OpenChat is called; RequestHistory only asks for
        /// the newest page, so callers wait for the messages they need.
        /// </summary>
        private static Chat OpenChat(Session session, string chatId)
        {
            WaitUntil(() => session.RosterItemManager.GetItemById(chatId) != null, "the roster holds " + chatId);
            session.OpenChat(chatId);
            var chat = session.GetChatById(chatId);
            chat.RequestHistory();
            return chat;
        }

        /// <summary>
        /// Passing a folder lets a later NewSession over the same folder start from this session's
        /// stored data.
        /// </summary>
        private Chat SignedInChat(string email, string password, string chatId, string folder = null) =>
            OpenChat(SignedIn(_fixture.NewSession(folder), email, password), chatId);

        /// <summary>
        /// Searches under the history lock and returns null until a message with exactly this plain
        /// text is there.
        /// </summary>
        private static DecodedMessage Find(Chat chat, string text) =>
            chat.History.RunWithLock(h => h.FirstOrDefault(m => m.Plain == text));

        /// <summary>
        /// Splitting yields one more piece than there are matches, e.g. "a x b x" split on "x"
        /// gives 3 pieces, so 2; a text such as "cached 3" would also count "cached 30".
        /// </summary>
        private static int CountInServer(ServerFixture fixture, string room, string text) =>
            fixture.Server.State.HistoryJson(room).Split(text).Length - 1;

        [Fact]
        public void SentMessageReachesTheOtherAccountAndTheHistoryAfterReconnecting()
        {
            var anna = SignedInChat("anna@example.com", "anna-pass", Bob);
            var folder = _fixture.NewFolder();
            var bob = SignedInChat("bob@example.com", "bob-pass", Anna, folder);

            anna.SendMessage("hello bob", MessageType.Text, null);
            WaitUntil(() => Find(bob, "hello bob") != null, "bob receives the message");
            bob.SendMessage("hi anna", MessageType.Text, null);
            WaitUntil(() => Find(anna, "hi anna") != null, "anna receives the answer");

            // This session is not signed in again; it must get its account from Bob's folder.
            var bobAgain = OpenChat(_fixture.NewSession(folder), Anna);
            WaitUntil(() => Find(bobAgain, "hello bob") != null && Find(bobAgain, "hi anna") != null, "the history holds both");
            // IsFromSelf is judged from Bob's side: Anna's message is not his, his answer is.
            Assert.False(Find(bobAgain, "hello bob").IsFromSelf);
            Assert.True(Find(bobAgain, "hi anna").IsFromSelf);
        }

        [Fact]
        public void OlderPageFromTheCacheGoesBeforeTheHistoryAndLeavesJustNowAtTheEnd()
        {
            var folder = _fixture.NewFolder();
            var bob = SignedInChat("bob@example.com", "bob-pass", Secret, folder);
            // Thirty messages from one session; the test expects "cached 1" only after
            // RequestMoreHistory.
            for (var i = 1; i <= 30; i++)
                bob.SendMessage("cached " + i, MessageType.Text, null);
            // "cached 30" is waited for, since no other text of the thirty contains it.
            WaitUntil(() => CountInServer(_fixture, Secret, "cached 30") == 1, "the server holds the messages");
            // Received messages reach the database in batches, at most 1.5 s apart.
            System.Threading.Thread.Sleep(2000);

            var again = OpenChat(_fixture.NewSession(folder), Secret);
            WaitUntil(() => Find(again, "cached 30") != null, "the newest page shows");
            again.RequestMoreHistory();
            WaitUntil(() => Find(again, "cached 1") != null, "the older page shows");

            var history = again.History.RunWithLock(h => h.ToList());
            // The older page is put before the history, so exactly one JustNowMessage remains and
            // it stays last.
            Assert.Single(history.OfType<JustNowMessage>());
            Assert.IsType<JustNowMessage>(history.Last());
        }

        [Fact]
        public void OpenChatIsMarkedRead()
        {
            var anna = SignedInChat("anna@example.com", "anna-pass", General);

            // RosterItem can still be null; ReadSeq above zero shows that a read mark came back
            // from the server.
            WaitUntil(() => anna.RosterItem?.UnreadCount == 0 && anna.RosterItem.ReadSeq > 0, "the read mark comes back");
        }

        [Fact]
        public void EditReplacesTheMessage()
        {
            var anna = SignedInChat("anna@example.com", "anna-pass", General);
            var bob = SignedInChat("bob@example.com", "bob-pass", General);
            anna.SendMessage("typo heer", MessageType.Text, null);
            // The edit needs the sent message as LastEditableMessage and already delivered to Bob,
            // the state this wait calls numbered.
            WaitUntil(() => anna.LastEditableMessage?.Plain == "typo heer" && Find(bob, "typo heer") != null, "the message is numbered");

            // Passing the earlier message as the third argument makes this send an edit of it.
            anna.SendMessage("typo here", MessageType.Text, anna.LastEditableMessage);

            WaitUntil(() => Find(bob, "typo here") != null, "bob sees the edit");
            // Bob must see the new text in place of the old, flagged as edited.
            Assert.Null(Find(bob, "typo heer"));
            Assert.True(Find(bob, "typo here").IsEdited);
        }

        [Fact]
        public void MessageSentWhileDisconnectedGoesOutOnceAfterReconnecting()
        {
            var session = SignedIn(_fixture.NewSession(), "bob@example.com", "bob-pass");
            var chat = OpenChat(session, Secret);
            WaitUntil(() => _fixture.Server.State.SocketCount(Bob) > 0, "bob is connected");
            // Turning IsActive off closes Bob's socket, which the server's socket count confirms.
            session.IsActive = false;
            WaitUntil(() => _fixture.Server.State.SocketCount(Bob) == 0, "bob is disconnected");

            chat.SendMessage("written offline", MessageType.Text, null);
            // Nothing reaches the server while offline, so the message waits in the chat.
            Assert.Equal(0, CountInServer(_fixture, Secret, "written offline"));
            session.IsActive = true;
            WaitUntil(() => CountInServer(_fixture, Secret, "written offline") == 1, "the message goes out");
            // A second disconnect and reconnect must not send the queued message again; a set Seq
            // shows the chat matched it to the server's copy.
            session.IsActive = false;
            session.IsActive = true;
            WaitUntil(() => Find(chat, "written offline")?.Seq != null && _fixture.Server.State.SocketCount(Bob) > 0, "bob reconnects");

            Assert.Equal(1, CountInServer(_fixture, Secret, "written offline"));
        }

        [Fact]
        public void UploadEndsInAMessageWithAUrlThatServesTheFile()
        {
            var anna = SignedInChat("anna@example.com", "anna-pass", News);
            var statuses = new List<UploadStatusArgs>();
            // Statuses arrive from another thread, so the list is locked for each add and read.
            anna.UploadStatusChanged.Subscribe(s => { lock (statuses) statuses.Add(s); });
            var bytes = Encoding.UTF8.GetBytes("file body");

            anna.Upload("notes.png", new MemoryStream(bytes), bytes.Length, "image/png");
            WaitUntil(() => { lock (statuses) return statuses.Any(s => s.Status != UploadStatus.InProgress); }, "the upload ends");
            var done = statuses.Last();
            Assert.Equal(UploadStatus.Completed, done.Status);
            // A progress of 1 is reported while still InProgress, before the final Completed
            // status.
            Assert.Contains(statuses, s => s.Status == UploadStatus.InProgress && s.Progress == 1);
            anna.SendMessage(done.Url, MessageType.Text, null);

            var carol = SignedInChat("carol@acme.example", "carol-pass", News);
            // Carol's copy of the message must carry a preview for the same url.
            WaitUntil(() => Find(carol, done.Url)?.Previews.Any(p => p.Url == done.Url) == true, "carol sees the link with its preview");
            // The url serves the uploaded bytes back unchanged.
            Assert.Equal("file body", new HttpClient().GetStringAsync(done.Url).Result);
        }

        [Fact]
        public void SearchFindsAWordThatIsThereAndNotOneThatIsAbsent()
        {
            var anna = SignedInChat("anna@example.com", "anna-pass", General);
            var results = new List<IReadOnlyList<DecodedMessage>>();
            anna.SearchResult.Subscribe(r => { lock (results) results.Add(r); });

            anna.Search("welcome");
            // Each search pushes one list, so the counts 1 and 2 tie the results to the two
            // searches in order.
            WaitUntil(() => { lock (results) return results.Count == 1; }, "the first results");
            anna.Search("absentword");
            WaitUntil(() => { lock (results) return results.Count == 2; }, "the second results");

            // The lower-case query found the capitalised word, and Plain carries the stars around
            // it.
            Assert.Equal("★Welcome☆ to general", results[0].Single().Plain);
            Assert.Equal(General, results[0].Single().ChatId);
            Assert.Empty(results[1]);
        }
    }
}
