using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using SQLite.Net;

namespace Jalvotec.Core
{
    /// <summary>
    /// Decodes chat traffic from the socket: live messages go to MessageReceived, history pages to
    /// HistoryPageReceived. Both are stored under the client chat id, the history etag under the
    /// raw room id, and the server's copy of an own message removes its pending record.
    /// </summary>
    internal class ChatMessageReceiver : BaseMessageReceiver<DecodedMessage>
    {
        private static readonly ISet<string> ChatMessageTypes = new[] { "text", "on_record", "off_record" }.ToSet();
        private static readonly Regex HrefPattern = new Regex(@"https?://[^\s<>""]+");
        private readonly RosterItemManager _rosterItemManager;
        private readonly MentionsDecoder _mentionsDecoder;
        private readonly BufferedDatabaseWriter _databaseWriter;
        private readonly bool _shouldInsertHrefsForInlineImages;

        public event Action<string, IList<DecodedMessage>, bool> HistoryPageReceived;
        public event Action<DecodedMessage> MessageReceived;

        internal ChatMessageReceiver(IObservable<UnicastMessageData> socketMessages, SQLiteConnection sqlConnection,
            RosterItemManager rosterItemManager, bool shouldInsertHrefsForInlineImages)
            : base(sqlConnection)
        {
            _rosterItemManager = rosterItemManager;
            _mentionsDecoder = new MentionsDecoder(rosterItemManager);
            _databaseWriter = new BufferedDatabaseWriter(sqlConnection);
            _shouldInsertHrefsForInlineImages = shouldInsertHrefsForInlineImages;
            socketMessages.Subscribe(Receive);
        }

        private void Receive(UnicastMessageData message)
        {
            if (message.Type == "sync" && message.RoomId != null && message.Params?["history"] is JObject)
                ReceiveHistory(message);
            else
                ReceiveMessage(message);
        }

        protected override IOption<DecodedMessage> ParseMessage(UnicastMessageData message)
        {
            if (!ChatMessageTypes.Contains(message.Type) || message.RoomId == null || _rosterItemManager.CurrentAccount == null)
                return Option<DecodedMessage>.Empty;
            return Option.FromValue(DecodeMessage(ToChatId(message.RoomId), message));
        }

        protected override DecodedMessage ProcessMessage(DecodedMessage message)
        {
            _databaseWriter.EnqueueAction(c => Store(c, message));
            MessageReceived.Fire(message);
            return message;
        }

        /// <summary>
        /// An etag-only reply means the page is unchanged and is reported as an empty page.
        /// </summary>
        private void ReceiveHistory(UnicastMessageData message)
        {
            if (_rosterItemManager.CurrentAccount == null) return;
            var history = (JObject)message.Params["history"];
            var chatId = ToChatId(message.RoomId);
            var isOTR = history.Value<bool?>("off_record") ?? false;
            var etag = history.Value<string>("etag");
            var serializer = JsonSerializer.SharedSerializer.Serializer;
            var page = (history["value"] as JArray ?? new JArray())
                .Select(t => DecodeMessage(chatId, t.ToObject<MessageData>(serializer)))
                .ToList();
            _databaseWriter.EnqueueAction(c =>
            {
                foreach (var m in page) Store(c, m);
                c.InsertOrReplaceTyped(new HistoryEtagRecord { ChatId = message.RoomId, Etag = etag });
            });
            HistoryPageReceived?.Invoke(chatId, page, isOTR);
        }

        /// <summary>
        /// A dialog arrives under the combined id of both accounts; its chat id is the peer's id.
        /// </summary>
        private string ToChatId(string roomId)
        {
            return _rosterItemManager.CurrentAccount.RemoveSelfId(roomId);
        }

        /// <summary>
        /// A server dialog id is turned into the chat id. Without params the message is taken as
        /// it stands (an own message not yet sent), so its mentions of self and links are not
        /// looked for. Mention highlighting also renders the HTML form.
        /// </summary>
        public DecodedMessage DecodeMessage(string chatId, MessageData m, bool withParams = true, bool highlightMentions = false)
        {
            var account = _rosterItemManager.CurrentAccount;
            chatId = account == null ? chatId : ToChatId(chatId);
            var data = m.Params?["data"] as JObject;
            var text = m.Params?.Value<string>("text") ?? string.Empty;
            var fromId = m.From?.Id;
            var decoded = new DecodedMessage(chatId, data?.Value<string>("id"), m.Seq, m.Type,
                fromId != null && fromId == account?.Id, fromId, m.Ts, data?.Value<string>("renderer"))
            {
                FromName = m.From?.Name ?? (_rosterItemManager.GetItemById(fromId) as Dialog)?.Name,
                FromCss = fromId == null || account == null ? null : account.GetAccountColorHex(fromId),
                IsFromRobot = m.From?.Status == "robot",
                IsEdited = m.Params?.Value<bool?>("edited") ?? false,
                IsPending = m.Ts == null,
                Plain = _mentionsDecoder.DecodeMentionsPlain(m, text),
                DoHighlight = highlightMentions
            };
            if (highlightMentions)
            {
                var html = _mentionsDecoder.DecodeMentionsHtml(m, WebUtility.HtmlEncode(text), account, _sqlConnection);
                decoded.Html = _shouldInsertHrefsForInlineImages ? HrefPattern.Replace(html, h => $"<a href=\"{h.Value}\">{h.Value}</a>") : html;
            }
            if (withParams)
            {
                List<string> dialogIds, forumIds;
                decoded.IsMentioned = _mentionsDecoder.TryGetMentions(m, out dialogIds, out forumIds) &&
                    dialogIds.Contains(account?.Id);
                decoded.Hrefs = HrefPattern.Matches(text).Select(h => h.Value).ToReadOnlyList();
            }
            return decoded;
        }

        /// <summary>
        /// The local copy of a sent message appears at once; it is not stored.
        /// </summary>
        public void FakeReceive(DecodedMessage message)
        {
            MessageReceived.Fire(message);
        }

        public void UpdateMessageInDB(DecodedMessage message)
        {
            Store(_sqlConnection, message);
        }

        /// <summary>
        /// A stored row with the same seq or client id is replaced.
        /// </summary>
        private static void Store(SQLiteConnection connection, DecodedMessage message)
        {
            connection.Execute("delete from DecodedMessageRecord where ChatId = ? and (Seq = ? or Id = ?)",
                message.ChatId, message.Seq, message.Id);
            connection.InsertOrReplaceTyped(message.ToRecord());
            if (message.IsFromSelf && message.Id != null)
                connection.Execute("delete from PendingMessageRecord where Id = ?", message.Id);
        }
    }
}
