/*
 * Kinds of chat history update: a new chat, a new page, or new items.
 */
namespace Jalvotec.Core
{
    public enum HistoryChangeType
    {
        NewChat,
        NewPage,
        NewItems
    }
}
