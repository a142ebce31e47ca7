/*
 * Immutable event record that pairs the kind of change with the items it brought, as published on
 * HistoryCollection's Changes stream.
 */
using System.Collections.ObjectModel;

namespace Jalvotec.Core {
    public class HistoryChange<T> {
        public readonly HistoryChangeType HistoryChangeType;
        public readonly ReadOnlyCollection<T> NewItems;

        public HistoryChange(HistoryChangeType historyChangeType,
            ReadOnlyCollection<T> newItems) {
            HistoryChangeType = historyChangeType;
            NewItems = newItems;
        }
    }
}
