/*
 * Holds the signed-in account's identity, profile and team memberships, filled from server data.
 * Incoming unicast messages reach Receive, which sends "sync" messages to a full replacement
 * through UpdateWith and "announce" messages to a profile-only refresh. Both paths act only when
 * the message names neither an org nor a room. Profile is created in the constructor, and later
 * updates call SyncWith on it rather than assigning a new one.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Jalvotec.Core
{
    public class Account
    {

        internal Account(IRestRequestFactory requestFactory, IRestClient restClient)
        {
            Profile = new AccountProfile(requestFactory, restClient, this);
            // Memberships starts as an empty collection, so readers never get null before the
            // first sync.
            Memberships = ReadOnlyCollections<Membership>.Empty;
        }
        
        [JsonProperty("id")]
        public string Id { get; private set; }

        [JsonProperty("email")]
        public string Email { get; private set; }

        [JsonProperty("name")]
        public string Name { get; internal set; }

        [JsonProperty("status")]
        public string Status { get; private set; }

        [JsonProperty("etag")]
        public string Etag { get; private set; }

        [JsonProperty("profile")]
        public AccountProfile Profile { get; private set; }

        [JsonProperty("memberships")]
        public IEnumerable<Membership> Memberships { get; private set; }

        internal bool Receive(UnicastMessageData msg)
        {
            // Both handlers read from Params, so a message without them is declined and false is
            // returned.
            if (msg.Params == null)
                return false;

            if (msg.Type == "sync")
                return ReceiveSync(msg);
            // Any type other than "sync" or "announce" yields false.
            return msg.Type == "announce" && ReceiveAnnounce(msg);
        }

        private bool ReceiveAnnounce(UnicastMessageData msg)
        {

            if (string.IsNullOrEmpty(msg.OrgId)
                && string.IsNullOrEmpty(msg.RoomId)
                && msg.Params["profile"] is Newtonsoft.Json.Linq.JObject)
            {
                var profile = (Newtonsoft.Json.Linq.JObject)msg.Params["profile"];
                Profile.SyncWith(profile);
                return true;
            }
            return false;
        }

        private bool ReceiveSync(UnicastMessageData msg)
        {
            string etag;
            AccountData data;
            // Only account-wide syncs, with no org or room and carrying an "account" value, are
            // applied.
            if (!string.IsNullOrEmpty(msg.OrgId) ||
               !string.IsNullOrEmpty(msg.RoomId) ||
               !msg.Params.TryGetSyncValue("account", out data, out etag))
                return false;

            UpdateWith(data, etag);
            return true;
        }

        internal void UpdateWith(AccountData data, string etag="")
        {
            Id = data.Id;
            Email = data.Email;
            Name = data.Name;
            Status = data.Status;
            // When the caller leaves out etag, Etag is overwritten with the empty default rather
            // than kept.
            Etag = etag;

            if (data.Profile != null)
            {
                Profile.SyncWith(data.Profile);
            }

            // The list is rebuilt on each update, so a null Memberships in data clears any earlier
            // memberships.
            var newMemberships = new List<Membership>();
            if (data.Memberships != null)
            {
                foreach (var memb in data.Memberships)
                {
                    newMemberships.Add(new Membership {TeamId = memb.OrgId, Role = memb.Role, AcceptToken = memb.AcceptToken, AcceptPending = memb.AcceptPending});

                }
            }

            Memberships = newMemberships.ToReadOnlyList();
        }
    }
}
