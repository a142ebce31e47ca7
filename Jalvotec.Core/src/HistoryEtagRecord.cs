/*
 * SQLite row that maps a chat id, which is its primary key, to a stored etag string.
 */
using SQLite.Net.Attributes;

namespace Jalvotec.Core
{
	[SQLiteTuple]
	public class HistoryEtagRecord
	{
		[PrimaryKey]
		public string ChatId { get; set; }

		public string Etag { get; set; }
	}
}
