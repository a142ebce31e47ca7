using System;
using Jalvotec.Core.Data;
using Newtonsoft.Json;

namespace Jalvotec.Core
{
    /// <summary>
    /// An entry of the roster, a dialog or a forum: its unread figures, read position and last
    /// message, which per-item socket messages keep current.
    /// </summary>
    public abstract class RosterItem
    {
        private Account _account;
        private LastMessageInfo _lastMessage;

        [JsonProperty("id")]
        public virtual string Id { get; internal set; }

        [JsonProperty("name")]
        public string Name { get; internal set; }

        [JsonProperty("unread_count")]
        public long UnreadCount { get; internal set; }

        [JsonProperty("read_seq")]
        public long ReadSeq { get; internal set; }

        [JsonProperty("last_message_ts")]
        public long? LastMessageTs { get; internal set; }

        [JsonProperty("last_message")]
        public LastMessageInfo LastMessage
        {
            get { return _lastMessage; }
            internal set { _lastMessage = value; SetLastMessageAccount(); }
        }

        [JsonIgnore]
        internal virtual Account Account
        {
            get { return _account; }
            set { _account = value; SetLastMessageAccount(); }
        }

        private void SetLastMessageAccount()
        {
            if (_lastMessage != null) _lastMessage.Account = _account;
        }

        [JsonIgnore]
        public bool HasLastMessage
        {
            get { return LastMessage != null; }
        }

        /// <summary>
        /// Time passed since the last message, in its largest whole unit: "now", "5m", "3h", "2d".
        /// </summary>
        [JsonIgnore]
        public string SinceAsString
        {
            get
            {
                if (LastMessageTs == null) return string.Empty;
                var passed = TimeSpan.FromMilliseconds(Math.Max(0, DateTime.UtcNow.ToTimestamp() - LastMessageTs.Value));
                return passed.TotalDays >= 1 ? (int)passed.TotalDays + "d"
                    : passed.TotalHours >= 1 ? (int)passed.TotalHours + "h"
                    : passed.TotalMinutes >= 1 ? (int)passed.TotalMinutes + "m"
                    : "now";
            }
        }

        /// <summary>
        /// A text becomes the last message and counts as unread when someone else sent it past
        /// ReadSeq; an own read mark moves ReadSeq and clears the count.
        /// </summary>
        internal virtual void Receive(UnicastMessageData msg)
        {
            var isFromSelf = Account != null && msg.From != null && msg.From.Id == Account.Id;
            switch (msg.Type)
            {
                case "text":
                    LastMessage = new LastMessageInfo { Text = msg.Params?.Value<string>("text"), From = msg.From };
                    LastMessageTs = msg.Ts ?? LastMessageTs;
                    if (!isFromSelf && msg.Seq > ReadSeq && msg.Params?["edited"] == null) UnreadCount++;
                    break;
                case "read":
                    if (isFromSelf && msg.Seq != null && msg.Seq.Value >= ReadSeq)
                    {
                        ReadSeq = msg.Seq.Value;
                        UnreadCount = 0;
                    }
                    break;
            }
        }

        [JsonIgnore]
        public abstract bool OtrEnabled { get; }

        [JsonIgnore]
        internal abstract bool CanJoin { get; }

        internal virtual void AddToTeam(Team team)
        {
        }

        internal virtual void RemoveFromTeam(Team team)
        {
        }

        [JsonIgnore]
        public abstract bool IsVisible { get; }

        [JsonIgnore]
        public abstract NotificationColor UnreadCountColor { get; }

        [JsonIgnore]
        public abstract Color IconColor { get; }

        [JsonIgnore]
        public abstract string Icon { get; }

        [JsonIgnore]
        public abstract Color NameColor { get; }

        /// <summary>
        /// The id the server knows the chat by.
        /// </summary>
        [JsonIgnore]
        public abstract string ServerId { get; }
    }
}

namespace Jalvotec.Core.Data
{
    /// <summary>
    /// The latest message of a roster item, as the roster shows it.
    /// </summary>
    public class LastMessageInfo
    {
        [JsonProperty("text")]
        public string Text { get; internal set; }

        [JsonProperty("from")]
        public AccountData From { get; internal set; }

        [JsonIgnore]
        internal Account Account { get; set; }

        [JsonIgnore]
        public string SenderName
        {
            get { return From?.Name; }
        }

        [JsonIgnore]
        public bool IsFromSelf
        {
            get { return Account != null && From != null && From.Id == Account.Id; }
        }

        [JsonIgnore]
        public Color NameColor
        {
            get { return Account == null || From == null ? Color.FromHex("606060") : Account.GetAccountColor(From.Id); }
        }
    }
}
