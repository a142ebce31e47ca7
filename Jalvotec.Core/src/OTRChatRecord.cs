/*
 * SQLite row whose only column, the primary key, holds a chat id.
 */
using SQLite.Net;
using SQLite.Net.Attributes;

namespace Jalvotec.Core
{
	[SQLiteTuple]
	public class OTRChatRecord
	{
		[PrimaryKey]
		public string OTRChatId { get; set; }
	}
}
