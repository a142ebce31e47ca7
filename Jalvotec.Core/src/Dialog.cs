/*
 * A one-to-one contact entry in the roster, filled from JSON and updated by presence messages. Its
 * server id is built from the contact id and the owning account's id, and is recomputed whenever
 * either Id or Account is set. The OTR, join and visibility flags read a private list of the teams
 * the contact belongs to, kept by AddToTeam and RemoveFromTeam under a lock on that list. Presence
 * combines the raw presence with status, memberships and the mobile flag, and it drives Icon and
 * IconColor.
 */
namespace Jalvotec.Core
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using Newtonsoft.Json.Serialization;

    public class Dialog : RosterItem
    {
        internal static readonly string[] MobilePushTypes = { "ios", "android" };
        private static readonly Color OfflineColor = new Color(220, 220, 220);

        string _serverId;

        readonly List<Team> _teams = new List<Team>();
        IReadOnlyList<Membership> _memberships = ReadOnlyCollections<Membership>.Empty; // IReadOnlyList to avoid re-wraps
        
        public Dialog()
        {
            Memberships = ReadOnlyCollections<Membership>.Empty;
        }

        public override string Id
        {
            get { return base.Id; }
            internal set
            {
                base.Id = value;
                // Both this setter and the Account setter recompute the id, because it needs both
                // values; whichever is set last produces the final one.
                _serverId = this.CreateServerDialogId(value);
            }
        }

        internal override Account Account
        {
            get { return base.Account; }
            set
            {
                base.Account = value;
                _serverId = this.CreateServerDialogId(Id);
            }
        }

        [JsonProperty("email")]
        public string Email { get; internal set; }

        [JsonProperty("status")]
        public string Status { get; internal set; }

        [JsonProperty("last_online_ts")]
        public long? LastOnlineTs { get; internal set; }

        [JsonProperty("time_zone_offset")]
        public int? TimeZoneOffset { get; internal set; }

        [JsonProperty("has_mobile")]
        internal bool HasMobile { get; set; }

        [JsonProperty("memberships")]
        public IEnumerable<Membership> Memberships
        {
            get { return _memberships; }
            internal set
            {
                if (value == null)
                {
                    _memberships = ReadOnlyCollections<Membership>.Empty;
                }
                else if (value is IReadOnlyList<Membership>)
                {
                    _memberships = value as IReadOnlyList<Membership>;
                }
                else
                {
                    _memberships = value.ToReadOnlyList();
                }
            }
        }

        internal override void Receive(UnicastMessageData msg)
        {
            base.Receive(msg);
            if (msg.Type == "presence")
            {
                // A presence message rewrites only the raw presence, so the Presence getter can
                // still report InvitationPending or Mobile.
                LastOnlineTs = msg.Params.Value<long>("ts");
                TimeZoneOffset = msg.Params.Value<int>("tz_offset");
                Presence = PresenceTools.ToEnum(msg.Params.Value<string>("status"));
            }
        }

        [JsonIgnore] // derived
        public override bool OtrEnabled
        {
            // OTR counts as on if some accepted team either allows OTR for non-admins or has
            // IsOwner set; with no teams it is off.
            get { lock (_teams) return _teams.Any(t => !t.AcceptPending && (!t.Profile.NonAdminsOtrDisabled || t.IsOwner)); }
        }

        [JsonIgnore] // derived
        internal override bool CanJoin
        {
            get
            {
                // Joining is allowed if any team or membership has IsOwner, or if any accepted
                // team leaves dialogs enabled for non-admins; with no teams and no owner
                // membership it is false.
                lock (_teams)
                    return _teams.Any(t => t.IsOwner)
                        || Memberships.Any(m => m.IsOwner)
                        || _teams.Any(t => !t.Profile.NonAdminsDialogsDisabled && !t.AcceptPending);
            }
        }

        internal override void AddToTeam(Team team)
        {
            base.AddToTeam(team);
            lock (_teams)
            {
                // team is in the projection already
                if (_teams.All(t => t.Id != team.Id))
                {
                    _teams.Add(team);
                }
            }
        }

        [JsonIgnore] // derived
        public Presence Presence
        {
            get
            {
                // Checks run in order. A status other than "active", or all memberships pending,
                // gives InvitationPending; because All is true on an empty sequence, a contact
                // with no memberships also reads as InvitationPending. Otherwise Offline with
                // HasMobile becomes Mobile, and anything else is the raw value.
                return Status != "active" || Memberships.All(m => m.AcceptPending)
                    ? Presence.InvitationPending
                    : PresenceRaw == Presence.Offline && HasMobile
                        ? Presence.Mobile
                        : PresenceRaw;
            }
            // Setting stores only the raw value, so reading Presence back may return a different,
            // derived value.
            internal set { PresenceRaw = value; }
        }

        [JsonProperty("presence")]
        private Presence PresenceRaw { get; set; }

        [JsonIgnore] //derived
        public override bool IsVisible
        {
            get
            {
                lock (_teams)
                {
                    // Visible only while at least one of its teams is expanded; a contact in no
                    // team is hidden.
                    return _teams.Any(t => !t.IsCollapsed);
                }
            }
        }

        [JsonIgnore] // derived
        public override NotificationColor UnreadCountColor
        {
            get { return UnreadCount <= 0L ? NotificationColor.None : NotificationColor.Blue; }
        }

        [JsonIgnore] // derived
        public override Color IconColor
        {
            // Any derived presence other than Offline uses the name color; Offline falls back to
            // the fixed light gray.
            get { return Presence != Presence.Offline ? NameColor : OfflineColor; }
        }

        [JsonIgnore] // derived
        public override string Icon
        {
            get
            {
                switch (this.Presence)
                {
                    case Presence.Offline: return "c";
                    case Presence.Away: return "e";
                    case Presence.Online: return "a";
                    case Presence.Mobile: return "b";
                    case Presence.InvitationPending: return "f";
                    case Presence.Stealth: return "c";
                }

                // Any presence value not listed in the switch throws here.
                throw new NotImplementedException();
            }
        }

        [JsonIgnore] // derived
        public override Color NameColor
        {
            get { return Account.GetAccountColor(Id); }
        }

        internal override void RemoveFromTeam(Team team)
        {
            base.RemoveFromTeam(team);
            lock (_teams)
            {
                // Removal matches by id rather than by reference, so a different Team instance
                // with the same id is also dropped.
                _teams.RemoveAll(t => t.Id == team.Id);
            }
        }

        internal DialogKey CreateKey()
        {
            return new DialogKey(this);
        }

        [JsonIgnore]
        public override string ServerId
        {
            get
            {
                return _serverId;
            }
        }

        private string CreateServerDialogId(string value)
        {
            // With no account, the server id is simply the current Id.
            if (this.Account == null)
            {
                return this.Id;
            }

            // Sorting makes both sides build the same id: contact "b" seen from account "a" gives
            // "a-b", and so does contact "a" seen from "b". RemoveSelfId strips the self id from
            // either end of such an id.
            var ids = new[] { value, this.Account.Id }.OrderBy(x => x);
            return string.Join("-", ids);
        }
    }
}
