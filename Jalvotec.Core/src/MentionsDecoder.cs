/*
 * Replaces "@id" tokens in message text with display names from the message's data.mention_names
 * map, either as plain "@name" or as a bold, colored HTML span. Both outputs share
 * DecodeMentionsGeneric and differ only in the formatter delegate passed in. For HTML, the color
 * depends on whether the id is the current account, a Dialog, a Forum or anything else found
 * through the roster manager. TryGetMentions separately reads the mentioned dialog and forum id
 * lists from the same data object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SQLite.Net;

namespace Jalvotec.Core
{
    internal class MentionsDecoder
    {
        private static readonly Regex EncodedMentionPattern = new Regex(@"@(\w+)", RegexOptions.Compiled);
        private readonly RosterItemManager _rosterItemManager;

        internal MentionsDecoder(RosterItemManager rosterItemManager)
        {
            _rosterItemManager = rosterItemManager;
        }

        #region PLAIN TEXT

        /// <summary>
        /// Only the name is shown; the id parameter lets this fit the same formatter signature as
        /// the HTML one.
        /// </summary>
        private static string FormatMentionPlainText(string mentionId, string mentionName)
        {
            return "@" + mentionName;
        }

        private string DecodeMentionsGeneric(JObject parameters, string text, Func<string, string, string> mentionFormatter)
        {
            // With no parameters or no mention map, the text comes back unchanged.
            if (parameters == null || parameters.SelectToken("data.mention_names") == null)
                return text;
            var namesDictionary = parameters.SelectToken("data.mention_names").Parse<IDictionary<string, string>>();
            return EncodedMentionPattern.Replace(
                text,
                match =>
                {
                    // The id of the recipient is captured by the regex's group 1
                    var mentionId = match.Groups[1].Value;                                 
                    // The loop returns at its first name; when it yields none, the original token,
                    // such as "@u42", is kept as it was.
                    foreach (var mentionName in namesDictionary.GetOption(mentionId))
                        return mentionFormatter(mentionId, mentionName);
                    return match.Value;
                }
            );
        }

        internal string DecodeMentionsPlain(MessageData message, string text)
        {
            return DecodeMentionsGeneric(message.Params, text, FormatMentionPlainText); 
        }

        internal string DecodeMentionsPlain(JObject parameters, string text)
        {
            return DecodeMentionsGeneric(parameters, text, FormatMentionPlainText);
        }

        #endregion

        #region HTML

        private string GetStyleForMention(Account selfAccount, SQLiteConnection sqlConnection, string mentionId)
        {
            //see if the mention is for the current user 
            //if so use the normal (account) color for display
            if (selfAccount.Id == mentionId)
            {
                return FormatFromCss(selfAccount, selfAccount);
            }

            //otherwise see if the mention is for a Forum,Dialog, or a team member
            //and use the right color in each case
            var item = _rosterItemManager.GetItemById(mentionId);

            var dlg = item as Dialog;
            if (dlg != null) //it is a Dialog
            {
                return FormatFromCss(selfAccount, dlg);
            }

            var forum = item as Forum;
            if (forum != null) //it is a Forum
            {
                return FormatFromCss("normal", "303030");              
            }
            // it must be a team member; use a lighter color
            return FormatFromCss("normal", "606060");
            
        }

        private Func<string, string, string> FormatMentionHtml(Account selfAccount, SQLiteConnection sqlConnection)
        {
            return (mentionId, mentionName) =>
            {
                var style = GetStyleForMention(selfAccount, sqlConnection, mentionId);
                // The name is HTML-encoded before it goes inside the span; the style comes from
                // the fixed formats above.
                return string.Format("<span style=\"{0}\">@{1}</span>", style, WebUtility.HtmlEncode(mentionName));
            };

        }

        internal string DecodeMentionsHtml(MessageData message, string text, Account selfAccount,  SQLiteConnection sqlConnection)
        {
            return DecodeMentionsGeneric(message.Params, text, FormatMentionHtml(selfAccount, sqlConnection));
        }

        #endregion

        #region format helpers

        private string FontStyle(string accountStatus)
        {
            // Only the status "robot" gives italic; every other value, including null, gives
            // normal.
            return accountStatus == "robot" ? "italic" : "normal";
        }

        private string FormatFromCss(string fontStyle, string colorHex)
        {
            // For example, ("normal", "606060") gives "font-weight: bold; font-style: normal;
            // color: #606060;".
            return string.Format("font-weight: bold; font-style: {0}; color: #{1};", fontStyle, colorHex);
        }

        private string FormatFromCss(Account selfAccount, Dialog from)
        {
            // The color is looked up through the self account by the mentioned id, so each id
            // keeps its own color.
            return FormatFromCss(FontStyle(from.Status), selfAccount.GetAccountColorHex(from.Id));
        }

        private string FormatFromCss(Account selfAccount, Account from)
        {
            return FormatFromCss(FontStyle(from.Status), selfAccount.GetAccountColorHex(from.Id));
        }
        #endregion

        internal bool TryGetMentions(MessageData message, out List<string> dialogIds, out List<string> forumIds)
        {
            // If Params or its "data" entry is missing, both lists come out null and false is
            // returned.
            var data = message.Params?["data"];
            if (data != null)
            {
                var mention_ids_token = message.Params["data"]["mention_ids"];
                var mention_forum_ids_token = message.Params["data"]["mention_forum_ids"];
                // A missing id array becomes an empty list. The result is true when either list
                // has an entry, e.g. two dialog ids and no forum key gives true.
                dialogIds = mention_ids_token != null ? new List<string>(mention_ids_token.Value<JArray>().Select(tok => tok.Value<string>())) : new List<string>();
                forumIds = mention_forum_ids_token != null ? new List<string>(mention_forum_ids_token.Value<JArray>().Select(tok => tok.Value<string>())) : new List<string>();
                return dialogIds.Count + forumIds.Count > 0;
            }
            dialogIds = null;
            forumIds = null;
            return false;
        }
    }
}
