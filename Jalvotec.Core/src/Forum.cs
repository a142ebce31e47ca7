/*
 * Describes a team room as a roster item and works out its effective noise level, its unread badge
 * colour, its icon, and whether the current account may join it or use off-record chat. These
 * values come from the forum's own flags, its Team and the account profile. NoiseLevelInfo records
 * which of those levels supplied the value.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Jalvotec.Core
{
    /// <summary>
    /// A room of a team. Its noise level comes from the account profile, per forum first, then per
    /// kind of room, then from the team's default.
    /// </summary>
    public class Forum : RosterItem
    {
        /// <summary>
        /// One fixed colour, used for both the icon and the name.
        /// </summary>
        private static readonly Color ForumColor = Color.FromHex("303030");

        [JsonProperty("org_id")]
        public string TeamId { get; internal set; }

        [JsonProperty("restricted")]
        public bool IsRestricted { get; internal set; }

        [JsonProperty("support")]
        public bool IsSupport { get; internal set; }

        /// <summary>
        /// The members of a restricted forum; others have none listed.
        /// </summary>
        [JsonProperty("member_ids")]
        public IEnumerable<string> RestrictedMemberIds { get; internal set; } = ReadOnlyCollections<string>.Empty;

        [JsonProperty("unread_mentioned")]
        public bool UnreadMentioned { get; internal set; }

        [JsonIgnore]
        public Team Team { get; internal set; }

        [JsonIgnore]
        public NoiseLevelInfo NoiseLevelInfo
        {
            get
            {
                var profile = Account?.Profile;
                // The forum's own setting is read with the postfix "_" plus its id, e.g. "_f1" for
                // forum f1; Auto there means it has none.
                var own = profile == null ? NoiseLevel.Auto : profile.GetNoiseLevel(postfix: "_" + Id);
                if (own != NoiseLevel.Auto)
                    return new NoiseLevelInfo(own, NoiseLevelInheritanceType.None);
                // Without a profile both account-level checks count as Auto, so the value falls
                // through to the team.
                var byKind = profile == null ? NoiseLevel.Auto : KindLevel(profile);
                if (byKind != NoiseLevel.Auto)
                    return new NoiseLevelInfo(byKind, NoiseLevelInheritanceType.Account);
                // A missing team or team profile falls back to a new TeamProfile's defaults; this
                // level is returned even if it is Auto.
                return new NoiseLevelInfo(KindLevel(Team?.Profile ?? new TeamProfile()), NoiseLevelInheritanceType.Team);
            }
        }

        /// <summary>
        /// Support is checked first, so a forum that is both support and restricted takes the
        /// support level.
        /// </summary>
        private NoiseLevel KindLevel(Profile profile)
        {
            return IsSupport ? profile.SupportNoiseLevel
                : IsRestricted ? profile.RestrictedNoiseLevel
                : profile.UnrestrictedNoiseLevel;
        }

        public override bool OtrEnabled
        {
            // Needs a team whose membership is accepted, and either the team lets non-admins use
            // off-record chat or the account is its owner.
            get { return Team != null && !Team.AcceptPending && (!Team.Profile.NonAdminsOtrDisabled || Team.IsOwner); }
        }

        internal override bool CanJoin
        {
            // Open forums can always be joined; a restricted one only when the account's id is in
            // its member list.
            get { return !IsRestricted || Account != null && RestrictedMemberIds.Contains(Account.Id); }
        }

        public override bool IsVisible
        {
            // Hidden when it has no team or its team is collapsed.
            get { return Team != null && !Team.IsCollapsed; }
        }

        /// <summary>
        /// Unread mentions show red; otherwise the colour follows the noise level, white for a
        /// forum whose counts are hidden.
        /// </summary>
        public override NotificationColor UnreadCountColor
        {
            get
            {
                // A zero count gives no colour even if a mention is unread.
                if (UnreadCount <= 0L) return NotificationColor.None;
                if (UnreadMentioned) return NotificationColor.Red;
                switch (NoiseLevelInfo.Value)
                {
                    case NoiseLevel.Ignore: return NotificationColor.White;
                    case NoiseLevel.Watch: return NotificationColor.Gray;
                    // Every level other than Ignore and Watch, Auto included, shows green.
                    default: return NotificationColor.Green;
                }
            }
        }

        public override Color IconColor
        {
            get { return ForumColor; }
        }

        public override string Icon
        {
            get { return IsSupport ? Icons.Support : IsRestricted ? Icons.Private : Icons.Public; }
        }

        public override Color NameColor
        {
            get { return ForumColor; }
        }

        public override string ServerId
        {
            // The server room id is the forum id unchanged.
            get { return Id; }
        }

        internal ForumKey CreateKey()
        {
            // The noise level and unread count are computed at the moment of the call and passed
            // in.
            return new ForumKey(this, NoiseLevelInfo, UnreadCount);
        }
    }

    /// <summary>
    /// The effective noise level of a forum and where it came from.
    /// </summary>
    public class NoiseLevelInfo
    {
        public NoiseLevelInfo(NoiseLevel value, NoiseLevelInheritanceType inheritedFrom)
        {
            Value = value;
            InheritedFrom = inheritedFrom;
        }

        public NoiseLevel Value { get; }

        public NoiseLevelInheritanceType InheritedFrom { get; }

        public bool IsInherited
        {
            // True when the value came from the account's per-kind setting or from the team.
            get { return InheritedFrom != NoiseLevelInheritanceType.None; }
        }
    }
}
