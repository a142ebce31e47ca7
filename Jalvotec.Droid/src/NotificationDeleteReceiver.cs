/*
 * Broadcast receiver fired when the user dismisses the unread-messages notification; it empties
 * the unread-message collection so later notifications start fresh.
 */
using System;
using Android.App;
using Android.Content;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Java.Lang;
using Exception = System.Exception;

namespace Jalvotec.Droid
{
	[BroadcastReceiver]
	public class NotificationDeleteReceiver : BroadcastReceiver
	{
		public NotificationDeleteReceiver()
		{
		}

		public override void OnReceive(Context context, Intent intent)
		{
			UnreadMessageCollection.Clear();
		}
	}
}
