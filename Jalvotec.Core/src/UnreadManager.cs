using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;

namespace Jalvotec.Core
{
    /// <summary>
    /// Adds up the unread counts of the visible roster items whose counts show.
    /// </summary>
    internal class UnreadManager
    {
        private IReadOnlyList<RosterItem> _items = ReadOnlyCollections<RosterItem>.Empty;

        internal UnreadManager(IObservable<IReadOnlyList<RosterItem>> rosterItems)
        {
            rosterItems.Subscribe(items => _items = items);
            UnreadCount = rosterItems.Select(items =>
            {
                var counted = Counted(items).ToList();
                return new UnreadCountInfo(counted.Sum(i => i.UnreadCount),
                    counted.Select(i => i.UnreadCountColor).DefaultIfEmpty(NotificationColor.None).Max());
            });
        }

        public IObservable<UnreadCountInfo> UnreadCount { get; }

        /// <summary>
        /// The first unread forum in roster order, else the first unread dialog; null when none is
        /// unread.
        /// </summary>
        public string NextUnreadRosterItemId
        {
            get
            {
                var counted = Counted(_items).ToList();
                var forums = counted.OfType<Forum>().OrderBy(f => f.CreateKey()).Select(f => f.Id);
                var dialogs = counted.OfType<Dialog>().OrderBy(d => d.CreateKey()).Select(d => d.Id);
                return forums.Concat(dialogs).FirstOrDefault();
            }
        }

        private static IEnumerable<RosterItem> Counted(IEnumerable<RosterItem> items)
        {
            return items.Where(i => i.IsVisible && i.UnreadCount > 0 && i.UnreadCountColor != NotificationColor.White);
        }
    }
}
