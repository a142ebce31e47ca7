/*
 * Sort key for dialogs. It compares two dialogs by a chain of criteria and, when all of them tie,
 * falls back to name and then id.
 */
using System;
using static Jalvotec.Core.RosterItem;

namespace Jalvotec.Core {
    internal sealed class DialogKey : RosterItemKey<Dialog>, IComparable<DialogKey> {
        internal DialogKey(Dialog rosterItem) : base(rosterItem) {
        }

        public int CompareTo(DialogKey other)
        {
            int res;
            Dialog x = _rosterItem, y = other._rosterItem;
            // False orders before true, so suspended, email-reserved or invitation-pending dialogs
            // sort after all others.
            if ((res = CompareAny(x, y, a => a.Status == "suspended" || a.Status == "email_reservation" || a.Presence == Presence.InvitationPending)) != 0) {
                return res;
            }
            // The result is negated so more unread messages come first. The same flip below puts
            // newer timestamps first and null timestamps last.
            if ((res = CompareAny(x, y, a => a.UnreadCount)) != 0) {
                return res * -1;
            }
            if ((res = CompareNullable(x, y, a => a.LastMessageTs)) != 0) {
                return res * -1;
            }
            if ((res = CompareAny(x, y, a => PresenceOrder(a.Presence))) != 0) {
                return res;
            }

            return DefaultCompareTo(other);
        }

        /// <summary>
        /// Online ranks 0 and Away ranks 1. Every other presence ties at int.MaxValue, after both.
        /// </summary>
        private static int PresenceOrder(Presence p) {
            switch (p) {
                case Presence.Online:
                    return 0;
                case Presence.Away:
                    return 1;
                default:
                    return Int32.MaxValue;
            }
        }
    }
}
