/*
 * Sort key for forums. It also carries a noise level and an unread count that are supplied from
 * outside the forum and captured when the key is constructed.
 */
using System;

namespace Jalvotec.Core {
    internal sealed class ForumKey : RosterItemKey<Forum>, IComparable<ForumKey> {
        private readonly NoiseLevelInfo _noiseLevelInfo;
        private readonly long _unreadCount;

        public ForumKey(Forum forum, NoiseLevelInfo noiseLevelInfo, long unreadCount)
            :base(forum) {
            _unreadCount = unreadCount;
            _noiseLevelInfo = noiseLevelInfo;
        }

        public int CompareTo(ForumKey other)
        {
            int res;
            // Each criterion is negated so true or larger values come first: unread mentions, then
            // any unread messages, then higher noise level, then more unread, then newer message,
            // and finally name and id.
            if ((res = CompareAny(this, other, a => a._rosterItem.UnreadMentioned)) != 0) {
                return res * -1;
            }
            if ((res = CompareAny(this, other, a => a._unreadCount != 0)) != 0) {
                return res * -1;
            }
            if ((res = CompareAny(this, other, a => a._noiseLevelInfo.Value)) != 0) {
                return res * -1;
            }
            if ((res = CompareAny(this, other, a => a._unreadCount)) != 0) {
                return res * -1;
            }
            if ((res = CompareNullable(this, other, a => a._rosterItem.LastMessageTs)) != 0) {
                return res * -1;
            }
            
            return DefaultCompareTo(other);
        }
    }
}
