/*
 * Holds one of the account's team memberships: the team, the role in it, and whether an invitation
 * is still waiting to be accepted.
 */
using Newtonsoft.Json;

namespace Jalvotec.Core
{
    /// <summary>
    /// One team membership of an account.
    /// </summary>
    public class Membership
    {
        [JsonProperty("org_id")]
        public string TeamId { get; internal set; }

        [JsonProperty("role")]
        public string Role { get; internal set; }

        [JsonProperty("accept_token")]
        public string AcceptToken { get; internal set; }

        [JsonProperty("accept_pending")]
        public bool AcceptPending { get; internal set; }

        [JsonIgnore]
        public bool IsOwner
        {
            // Exact, case-sensitive match; every other role, or none, is not owner.
            get { return Role == "owner"; }
        }
    }
}
