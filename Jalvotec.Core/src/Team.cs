using Newtonsoft.Json;

namespace Jalvotec.Core
{
    /// <summary>
    /// An organization the account belongs to, with the etags of its three sync sections. Its
    /// membership flags, collapsed state and unread figures are set by the roster item manager.
    /// </summary>
    public class Team
    {
        [JsonProperty("id")]
        public string Id { get; internal set; }

        [JsonProperty("name")]
        public string Name { get; internal set; }

        [JsonProperty("short_name")]
        public string ShortName { get; internal set; }

        [JsonIgnore]
        internal TeamProfile Profile { get; set; } = new TeamProfile();

        [JsonIgnore]
        public string Etag { get; internal set; }

        [JsonIgnore]
        public string ForumsEtag { get; internal set; }

        [JsonIgnore]
        public string DialogsEtag { get; internal set; }

        [JsonIgnore]
        public bool AcceptPending { get; internal set; }

        [JsonIgnore]
        public bool IsOwner { get; internal set; }

        [JsonIgnore]
        public bool IsCollapsed { get; internal set; }

        [JsonIgnore]
        public long UnreadCount { get; internal set; }

        [JsonIgnore]
        public NotificationColor UnreadCountColor { get; internal set; }
    }
}
