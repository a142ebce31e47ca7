using System;

namespace Jalvotec.Core
{
    /// <summary>
    /// Maps presence to the wire's lowercase status strings and back; unknown strings read as
    /// Offline.
    /// </summary>
    public static class PresenceTools
    {
        public static Presence ToEnum(string status)
        {
            Presence presence;
            return Enum.TryParse(status, true, out presence) ? presence : Presence.Offline;
        }

        public static string AsString(Presence presence)
        {
            return presence.ToString().ToLowerInvariant();
        }
    }
}
