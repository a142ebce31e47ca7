using SQLite.Net.Attributes;

namespace Jalvotec.Core
{
    /// <summary>
    /// SqlCipher table row that represents a decoded message (maps to MessageRow)
    /// - NOTE: The timestamp (ts) field is actually the time the server saved the message and is only accurate to the second, 
    /// its order reflects the order that the messages were sent to the server.  This is why we need the client seq field
    /// </summary>
    [SQLiteTuple]
    public class DecodedMessageRecord
    {
        /// <summary>
        /// Parameterless constructor so SQLite.Net can create rows when reading.
        /// </summary>
        public DecodedMessageRecord()
        {
        }
        /// <summary>
        /// The client side queue order is the monotonically increasing (per chat) true arrival order (Used for Ordering)
        /// </summary>
        [Indexed]
        public long Seq { get; set; }

        /// <summary>
        /// From the original DBX message from the back
        /// </summary>
        [Indexed]
        public string Id { get; set; }

        /// <summary>
        /// Indexed so one chat's history can be queried without a full scan.
        /// </summary>
        [Indexed]
        public string ChatId { get; set; }

        public string Type { get; set; }
        /// <summary>
        /// Set while the message is not yet saved by the server, matching the period when Ts is
        /// still null.
        /// </summary>
        public bool IsPending { get; set; }
        /// <summary>
        /// Marks that the message mentions the current user.
        /// </summary>
        public bool IsMentioned { get; set; }
        public bool IsFromSelf { get; set; }


        /// <summary>
        /// Text Encoded with Plain-Text Generator
        /// </summary>
        public string Plain { get; set; }

        /// <summary>
        /// Text Encoded with HTML Generator (Not Currently Used)
        /// </summary>
        public string Html { get; set; }
        /// <summary>
        /// Sender id and name kept on the row so history can show the sender without a roster
        /// lookup.
        /// </summary>
        public string FromId { get; set; }
        public string FromName { get; set; }

        /// <summary>
        /// Stores the sender's CSS with the message so history renders without recomputing it.
        /// </summary>
        public string FromCss { get; set; }
        public bool IsFromRobot { get; set; }
        public bool IsEdited { get; set; }

        /// <summary>
        /// This is the time the message was Saved on the server (Used for Display, not ordering)
        /// This is the only field that can be null and nullable because it's not available when 
        /// we get an item from history that is waiting to be sent to the server for saving
        /// The message exists in the history DB and might even get posted for ordering purposes but 
        /// we don't know the timestamp until we get the responce from the server
        /// </summary>
        public long? Ts { get; set; }

        /// <summary>
        /// This flag specifies if we should highlight this message due to navigation from search results
        /// </summary>
        public bool DoHighlight { get; set; }

        /// <summary>
        /// All of the Href's found in this Message
        /// - This will be saved as JSON with serializer helpers
        /// </summary>
        public string Hrefs { get; set; }

        /// <summary>
        /// All of the Preview Id's found in this Message - This must match the ID of the url,title,and preview
        /// to link it up to the chat controls.
        /// - This will be saved as JSON with serializer helpers
        /// </summary>
        public string Previews { get; set; }

        /// <summary>
        /// String to specify how this message should be rendered in HTML
        /// (NORMAL, Question, Alert, Praise, etc.)
        /// </summary>
        public string Renderer { get; set; }


    }
}
