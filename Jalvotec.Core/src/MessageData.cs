using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Jalvotec.Core
{
    /// <summary>
    /// One socket message as it goes over the wire: its type and its parameters.
    /// </summary>
    public class MessageData
    {
        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("params")]
        public JObject Params { get; set; }

        [JsonProperty("room_id")]
        public string RoomId { get; set; }

        [JsonProperty("from")]
        public AccountData From { get; set; }

        /// <summary>
        /// The message's number in its room; on a sent text it names the message being edited.
        /// </summary>
        [JsonProperty("seq")]
        public long? Seq { get; set; }

        /// <summary>
        /// Server time in milliseconds since the Unix epoch, UTC.
        /// </summary>
        [JsonProperty("ts")]
        public long? Ts { get; set; }
    }

    /// <summary>
    /// A message scoped to at most one team.
    /// </summary>
    public class UnicastMessageData : MessageData
    {
        [JsonProperty("org_id")]
        public string OrgId { get; set; }
    }

    /// <summary>
    /// A message addressed to several teams at once.
    /// </summary>
    public class MulticastMessageData : MessageData
    {
        [JsonProperty("org_ids")]
        public List<string> OrgIds { get; set; }
    }

    /// <summary>
    /// The server's account record: the signed-in account's sync value, or a message sender.
    /// </summary>
    public class AccountData
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("email")]
        public string Email { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("profile")]
        public JObject Profile { get; set; }

        [JsonProperty("memberships")]
        public List<MembershipData> Memberships { get; set; }
    }

    public class MembershipData
    {
        [JsonProperty("org_id")]
        public string OrgId { get; set; }

        [JsonProperty("role")]
        public string Role { get; set; }

        [JsonProperty("accept_token")]
        public string AcceptToken { get; set; }

        [JsonProperty("accept_pending")]
        public bool AcceptPending { get; set; }
    }

    public class SessionData
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("account_id")]
        public string AccountId { get; set; }
    }

    /// <summary>
    /// The body of a session PUT; a password login and a token login fill different fields.
    /// </summary>
    public class CredentialsData
    {
        [JsonProperty("email")]
        public string Email { get; set; }

        [JsonProperty("password")]
        public string Password { get; set; }

        [JsonProperty("token")]
        public string Token { get; set; }

        [JsonProperty("device_type")]
        public string DeviceType { get; set; }

        [JsonProperty("push_type")]
        public string PushType { get; set; }

        [JsonProperty("push_token")]
        public string PushToken { get; set; }
    }
}
