/*
 * Holds one chat message in the form the chat page reads, and converts it to and from its database
 * row. The record constructor rebuilds it by parsing the JSON-encoded hrefs and previews, and
 * ToRecord writes them back with the same shared serializer. Most fields are set through internal
 * setters after construction, and link previews arrive later through AddPreview.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Jalvotec.Core
{
    /// <summary>
    /// The UI-ready form of a history message, mirroring DecodedMessageRecord. The JSON names are
    /// what the chat page reads.
    /// </summary>
    public class DecodedMessage
    {
        /// <summary>
        /// Replaced rather than changed in place by AddPreview, so a Previews sequence handed out
        /// earlier keeps the contents it had.
        /// </summary>
        private List<PreviewData> _previews = new List<PreviewData>();

        /// <summary>
        /// Sets only the type and timestamp; Hrefs starts empty so it is never null, and every
        /// other field keeps its default until a subtype fills it.
        /// </summary>
        protected DecodedMessage(string type, long ts)
        {
            Type = type;
            Ts = ts;
            Hrefs = ReadOnlyCollections<string>.Empty;
        }

        /// <summary>
        /// Hrefs starts empty, not null; the decoder replaces it only when it looks for links.
        /// </summary>
        public DecodedMessage(string chatId, string id, long? seq, string type, bool isFromSelf, string fromId, long? ts, string renderer)
        {
            ChatId = chatId;
            Id = id;
            Seq = seq;
            Type = type;
            IsFromSelf = isFromSelf;
            FromId = fromId;
            Ts = ts;
            Renderer = renderer;
            Hrefs = ReadOnlyCollections<string>.Empty;
        }

        /// <summary>
        /// Restores a stored row and marks whether the message is new to the viewer; IsNew is the
        /// one field not taken from the record.
        /// </summary>
        public DecodedMessage(DecodedMessageRecord record, bool isNew)
            : this(record.ChatId, record.Id, record.Seq, record.Type, record.IsFromSelf, record.FromId, record.Ts, record.Renderer)
        {
            IsNew = isNew;
            IsPending = record.IsPending;
            IsMentioned = record.IsMentioned;
            Plain = record.Plain;
            Html = record.Html;
            FromName = record.FromName;
            FromCss = record.FromCss;
            IsFromRobot = record.IsFromRobot;
            IsEdited = record.IsEdited;
            DoHighlight = record.DoHighlight;
            var serializer = JsonSerializer.SharedSerializer;
            // A null or empty column means no links were stored, and it gives the same empty list
            // the other constructors use.
            Hrefs = string.IsNullOrEmpty(record.Hrefs) ? ReadOnlyCollections<string>.Empty : serializer.Deserialize<List<string>>(record.Hrefs).ToReadOnlyList();
            // Same rule as Hrefs: a missing previews column gives an empty list, so AddPreview can
            // always run on it.
            _previews = string.IsNullOrEmpty(record.Previews) ? new List<PreviewData>() : serializer.Deserialize<List<PreviewData>>(record.Previews);
        }

        [JsonProperty("chat_id")]
        public string ChatId { get; internal set; }

        /// <summary>
        /// The client id the sender put in params.data.id.
        /// </summary>
        [JsonProperty("id")]
        public string Id { get; internal set; }

        [JsonProperty("seq")]
        public long? Seq { get; internal set; }

        [JsonProperty("ts")]
        public long? Ts { get; internal set; }

        [JsonProperty("type")]
        public string Type { get; internal set; }

        [JsonProperty("from_id")]
        public string FromId { get; internal set; }

        [JsonProperty("from_name")]
        public string FromName { get; internal set; }

        [JsonProperty("from_css")]
        public string FromCss { get; internal set; }

        [JsonProperty("is_from_self")]
        public bool IsFromSelf { get; internal set; }

        [JsonProperty("is_from_robot")]
        public bool IsFromRobot { get; internal set; }

        [JsonProperty("is_edited")]
        public bool IsEdited { get; internal set; }

        [JsonProperty("is_new")]
        public bool IsNew { get; set; }

        /// <summary>
        /// True while the server has not stored the message, so it has no timestamp yet.
        /// </summary>
        [JsonProperty("is_pending")]
        public bool IsPending { get; internal set; }

        [JsonProperty("is_mentioned")]
        public bool IsMentioned { get; internal set; }

        [JsonProperty("do_highlight")]
        public bool DoHighlight { get; internal set; }

        [JsonProperty("plain")]
        public string Plain { get; internal set; }

        [JsonProperty("html")]
        public string Html { get; internal set; }

        [JsonProperty("renderer")]
        public string Renderer { get; internal set; }

        [JsonProperty("hrefs")]
        public IReadOnlyList<string> Hrefs { get; internal set; }

        [JsonProperty("previews")]
        public IEnumerable<PreviewData> Previews
        {
            get { return _previews; }
        }

        /// <summary>
        /// Only an own text that the server has numbered can be edited.
        /// </summary>
        [JsonIgnore]
        public bool IsEditable
        {
            // For example, an own text still pending with Seq null is not editable, and once the
            // server numbers it, say Seq 42, it becomes editable.
            get { return IsFromSelf && Type == "text" && Seq != null; }
        }

        [JsonIgnore]
        public MessageType MessageType
        {
            // Only the renderers "code" and "markdown" map to their types; a null or any other
            // renderer counts as plain text.
            get { return MessageTypeExtensions.FromRenderer(Renderer); }
        }

        /// <summary>
        /// Returns false when a preview for the same link is already held.
        /// </summary>
        public bool AddPreview(PreviewData preview)
        {
            // A preview is a duplicate only when both the href position and the URL match; the
            // same URL at another index is added.
            if (_previews.Any(p => p.HrefIndex == preview.HrefIndex && p.Url == preview.Url))
                return false;
            _previews = _previews.Concat(new[] { preview }).ToList();
            return true;
        }

        internal DecodedMessageRecord ToRecord()
        {
            var serializer = JsonSerializer.SharedSerializer;
            // Seq is written as 0 when the message has none yet, as for a pending message.
            return new DecodedMessageRecord
            {
                Seq = Seq.GetValueOrDefault(),
                Id = Id,
                ChatId = ChatId,
                Type = Type,
                IsPending = IsPending,
                IsMentioned = IsMentioned,
                IsFromSelf = IsFromSelf,
                Plain = Plain,
                Html = Html,
                FromId = FromId,
                FromName = FromName,
                FromCss = FromCss,
                IsFromRobot = IsFromRobot,
                IsEdited = IsEdited,
                Ts = Ts,
                DoHighlight = DoHighlight,
                Hrefs = serializer.Serialize(Hrefs),
                Previews = serializer.Serialize(_previews),
                Renderer = Renderer
            };
        }
    }

    /// <summary>
    /// A link preview for the href at HrefIndex of the message numbered MessageSeq.
    /// </summary>
    public class PreviewData
    {
        [JsonProperty("url")]
        public string Url { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("message_seq")]
        public long MessageSeq { get; set; }

        [JsonProperty("href")]
        public string Href { get; set; }

        /// <summary>
        /// Position of the link within the message's Hrefs list; AddPreview uses it together with
        /// Url to find duplicates.
        /// </summary>
        [JsonProperty("href_index")]
        public long HrefIndex { get; set; }
    }
}
