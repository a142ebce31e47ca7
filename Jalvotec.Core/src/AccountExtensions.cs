/*
 * Extension helpers on Account that pick a display color for another account and strip the
 * account's own id from a two-part chat id. GetAccountColor converts the hex string from
 * GetAccountColorHex into a Color. That hex comes from the self account's profile option
 * "color_i_" plus the other id, mapped into the shared palette, with fixed fallbacks for the
 * account itself and for contacts with no usable index.
 */
namespace Jalvotec.Core
{
    using System.Linq;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    public static class AccountExtensions
    {
        internal static string GetAccountColorHex(this Account selfAccount, string accountId)
        {
            // The account's own id gets a fixed hex before any profile lookup happens.
            if (accountId == selfAccount.Id)
            {
                return "303030";
            }

            // A stored index below zero is skipped here, so it falls through to the fallback hex
            // at the end.
            foreach (var cidToken in selfAccount.Profile.GetOption("color_i_" + accountId))
            {
                var cid = cidToken.Value<int>();
                if (cid >= 0)
                {
                    // The modulo wraps large indexes into range: with a 10-entry palette, stored
                    // index 13 picks entry 3.
                    return ColorsAndStyles.Palette[cid % ColorsAndStyles.Palette.Length];
                }
            }

            return "606060";
        }

        internal static Color GetAccountColor(this Account selfAccount, string accountId)
        {
            var colorHex = GetAccountColorHex(selfAccount, accountId);
            return Color.FromHex(colorHex);
        }

        internal static string RemoveSelfId(this Account selfAccount, string chatId)
        {
            // Those ids without '-' cannot be changed.
            if (chatId.Contains("-"))
            {
                // tests if the item id contains the self account id
                if (chatId.StartsWith(selfAccount.Id + "-"))
                {
                    // With self id "a", the chat id "a-b" becomes "b"; Replace removes every
                    // occurrence of the pattern, not just the leading one.
                    return chatId.Replace(selfAccount.Id + "-", string.Empty);
                }

                // tests if the item id contains the self account id
                if (chatId.EndsWith("-" + selfAccount.Id))
                {
                    return chatId.Replace("-" + selfAccount.Id, string.Empty);
                }
            }

            return chatId;
        }
    }
}
