using System.Collections.Generic;
using System.Linq;
using Android.Support.V4.App;

namespace Jalvotec.Droid
{
	/// <summary>
	/// One message a push delivered: its room, sender and text, and whether it is direct.
	/// </summary>
	public class MessageNotification
	{
		public string RoomId { get; set; }
		public string SenderName { get; set; }
		public string Text { get; set; }
		public bool IsDirect { get; set; }
	}

	/// <summary>
	/// What the unread-message notification shows; RoomId is the room of the latest message.
	/// </summary>
	public class NotificationDescription
	{
		public NotificationDescription(IReadOnlyList<MessageNotification> messages)
		{
			Messages = messages;
		}

		public IReadOnlyList<MessageNotification> Messages { get; }
		public string RoomId => Messages.Last().RoomId;
		public bool HasDirect => Messages.Any(m => m.IsDirect);
		public bool LastMessageIsDirect => Messages.Last().IsDirect;
	}

	/// <summary>
	/// The pushed messages not yet seen, kept until their room is opened or the notification is
	/// dismissed.
	/// </summary>
	public static class UnreadMessageCollection
	{
		static readonly List<MessageNotification> Messages = new List<MessageNotification>();

		/// <summary>
		/// Null when nothing is to be shown: the message's room is open in the foreground.
		/// </summary>
		public static NotificationDescription GetNotificationDescription(MessageNotification message)
		{
			var app = JalvotecApp.Instance;
			if (app != null && app.IsInForeground && app.Session.CurrentOpenedChats.Any(c => c.Id == message.RoomId || c.RawId == message.RoomId))
				return null;
			lock (Messages)
			{
				Messages.Add(message);
			}
			return GetNotificationDescriptionForAllMessages();
		}

		public static NotificationDescription GetNotificationDescriptionForAllMessages()
		{
			lock (Messages)
			{
				return Messages.Count == 0 ? null : new NotificationDescription(Messages.ToList());
			}
		}

		/// <summary>
		/// True when messages of that room were removed.
		/// </summary>
		public static bool ClearRoom(string roomId)
		{
			lock (Messages)
			{
				return Messages.RemoveAll(m => m.RoomId == roomId) > 0;
			}
		}

		public static void Clear()
		{
			lock (Messages)
			{
				Messages.Clear();
			}
		}
	}

	public static class NotificationDescriptionExtensions
	{
		static string Line(MessageNotification m) => string.IsNullOrEmpty(m.SenderName) ? m.Text : m.SenderName + ": " + m.Text;

		public static NotificationCompat.InboxStyle SetData(this NotificationCompat.InboxStyle style, NotificationDescription description)
		{
			style.SetBigContentTitle(description.Messages.Count + " new messages");
			foreach (var message in description.Messages)
				style.AddLine(Line(message));
			return style;
		}

		public static NotificationCompat.Builder SetContentDescription(this NotificationCompat.Builder builder, NotificationDescription description)
		{
			var last = description.Messages.Last();
			return builder
				.SetContentTitle(description.Messages.Count == 1 ? last.SenderName ?? "Jalvotec" : description.Messages.Count + " new messages")
				.SetContentText(Line(last))
				.SetTicker(Line(last))
				.SetNumber(description.Messages.Count);
		}
	}
}
