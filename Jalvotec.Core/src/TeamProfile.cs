/*
 * Team-level profile that fills in defaults where the base reports Auto: support becomes Watch,
 * while restricted and unrestricted become Follow; PublicNoiseLevel is not overridden and can
 * still read Auto. It also exposes read-only team policy flags for non-admin members, and each
 * reads false when its key is absent. Only getters are overridden, so setters still write through
 * the base.
 */
namespace Jalvotec.Core
{
    using System.Collections.Generic;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    internal class TeamProfile : Profile
    {
        public TeamProfile()
        {
        }

        public TeamProfile(IDictionary<string, JToken> dictionary)
        {
            // Loading through SyncWith raises a Server change; this class adds no upload
            // subscription.
            SyncWith(dictionary);
        }

        public override NoiseLevel SupportNoiseLevel
        {
            get
            {
                var level = base.SupportNoiseLevel;
                // Example: with no support keys the base returns Auto, which reads here as Watch.
                // Explicit levels pass through unchanged.
                return level == NoiseLevel.Auto ? NoiseLevel.Watch : level;
            }
        }

        public override NoiseLevel RestrictedNoiseLevel
        {
            get
            {
                var level = base.RestrictedNoiseLevel;
                return level == NoiseLevel.Auto ? NoiseLevel.Follow : level;
            }
        }

        public override NoiseLevel UnrestrictedNoiseLevel
        {
            get
            {
                var level = base.UnrestrictedNoiseLevel;
                return level == NoiseLevel.Auto ? NoiseLevel.Follow : level;
            }
        }

        public bool NonAdminsAddForumDisabled
        {
            get { return Get<bool>("member_add_forum_disabled"); }
        }

        public bool NonAdminsInviteDisabled
        {
            get { return Get<bool>("member_invite_disabled"); }
        }

        public bool NonAdminsOtrDisabled
        {
            // Dialog.OtrEnabled reads this flag for teams the user does not own.
            get { return Get<bool>("otr_disabled"); }
        }

        public bool NonAdminsDialogsDisabled
        {
            get { return Get<bool>("dialogs_disabled"); }
        }

        public bool NonAdminsSupportDisabled
        {
            // This shares the key "support_disabled" with the inherited SupportDisabled property.
            get { return Get<bool>("support_disabled"); }
        }
    }
}
