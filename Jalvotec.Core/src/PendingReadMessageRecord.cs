/*
 * A SQLite row that stores message Content, where the primary key makes each Order unique.
 */
using SQLite.Net.Attributes;

namespace Jalvotec.Core
{
    [SQLiteTuple]
    public class PendingReadMessageRecord
    {
        [PrimaryKey]
        public long Order { get; set; }
        public string Content { get; set; }
    }
}
