/*
 * Builds outgoing sync requests. Params gets one object per section to sync, and a section carries
 * an etag only when a non-empty one is known.
 */
using Newtonsoft.Json.Linq;

namespace Jalvotec.Core
{
    public class SyncMessage : UnicastMessageData
    {
        public SyncMessage() {
            Type = "sync";
            Params = new JObject();
        }

        public SyncMessage(Account account) : this() {
            // A null account still produces an empty account section.
            var etag = account == null ? string.Empty : account.Etag;
            Params["account"] = new JObject();
            if (!string.IsNullOrEmpty(etag)) {
                Params["account"]["etag"] = etag;
            }
        }

        /// <summary>
        /// A team sync sends organization, accounts and forums sections tagged with the team id.
        /// The dialogs etag goes under the accounts section.
        /// </summary>
        public SyncMessage(Team team) : this() {
            OrgId = team.Id;
            foreach (var s in new [] { "organization", "accounts", "forums" }) {
                Params[s] = new JObject();
            }
            if (!string.IsNullOrEmpty(team.ForumsEtag)) {
                Params["forums"]["etag"] = team.ForumsEtag;
            }
            if (!string.IsNullOrEmpty(team.DialogsEtag)) {
                Params["accounts"]["etag"] = team.DialogsEtag;
            }
            if (!string.IsNullOrEmpty(team.Etag)) {
                Params["organization"]["etag"] = team.Etag;
            }
        }
    }
}
