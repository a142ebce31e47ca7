/*
 * Shows the single unread-messages notification, built from UnreadMessageCollection. Tapping it
 * opens ConversationsActivity at the message's room. Dismissing it broadcasts to
 * NotificationDeleteReceiver. New messages may make sound or vibration; a refresh of all unread
 * messages is always silent.
 */
using System;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Preferences;
using Android.Support.V4.App;
using Android.Text;
using Android.Util;
using Jalvotec.Core;
using ISharedPreferences = Android.Content.ISharedPreferences;
using Math = System.Math;
using Long = Java.Lang.Long;

namespace Jalvotec.Droid
{
	public static class NotificationCreator
	{
		/// <summary>
		/// A fixed id, so each Notify replaces the previous notification instead of adding another.
		/// </summary>
		const int UnreadMessageNotificationId = 93;

		const string NotificationDeletedAction = "NotificationDeletedAction";

		static readonly object NotificationGuard = new object();

		/// <summary>
		/// Time of the last notification that was allowed to make noise; read and written under
		/// NotificationGuard.
		/// </summary>
		static DateTime LastNotificationTime = DateTime.MinValue;

		public static void DisplayNotification(Context context, MessageNotification messageNotification)
		{
			var sp = PreferenceManager.GetDefaultSharedPreferences(context);
			var notificationDescription = UnreadMessageCollection.GetNotificationDescription(messageNotification);
			if (notificationDescription == null) return;
			ShowNotification(context, sp, notificationDescription);
		}

		public static void UpdateNotification(Context context)
		{
			var notificationDescription = UnreadMessageCollection.GetNotificationDescriptionForAllMessages();
			// With nothing unread, the notification is cancelled rather than refreshed.
			if (notificationDescription == null)
			{
				RemoveNotification(context);
				return;
			}
			var sp = PreferenceManager.GetDefaultSharedPreferences(context);
			ShowNotification(context, sp, notificationDescription, true);
		}

		private static void ShowNotification(Context context, ISharedPreferences sp,
			NotificationDescription notificationDescription, bool noNoise = false)
		{
			Intent notificationIntent = new Intent(context, typeof (ConversationsActivity));
			// ClearTop with SingleTop brings an existing ConversationsActivity forward with the
			// new intent instead of stacking another copy.
			notificationIntent.SetFlags(ActivityFlags.ClearTop | ActivityFlags.SingleTop);
			notificationIntent.PutExtra("room_id", notificationDescription.RoomId);

			// CancelCurrent replaces any earlier pending intent, so the new room_id extra is the
			// one delivered.
			PendingIntent pendingIntent = PendingIntent.GetActivity(context, 0, notificationIntent,
				PendingIntentFlags.CancelCurrent);

			PendingIntent deleteIntent = PendingIntent.GetBroadcast(context, 0, new Intent(context, typeof (NotificationDeleteReceiver)), 0);

			var b = new NotificationCompat.Builder(context);
			// A single message uses the default layout; several messages get an inbox-style list.
			var style = notificationDescription.Messages.Count == 1? null : new NotificationCompat.InboxStyle(b).SetData(notificationDescription);
			int icon = notificationDescription.HasDirect ? Resource.Drawable.notify_direct : Resource.Drawable.notify;

			var partialNotificationWithoutSound = b
				.SetAutoCancel(true)
				.SetContentIntent(pendingIntent)
				.SetDeleteIntent(deleteIntent)
				.SetSmallIcon(icon)
				.SetContentDescription(notificationDescription);

			if (style != null) partialNotificationWithoutSound.SetStyle(style);
			var notification = partialNotificationWithoutSound.Build();

			if (!noNoise) {
				lock (NotificationGuard) {
					SetNotificationNoise(notification, notificationDescription.LastMessageIsDirect, sp);
				}
			}

			NotificationManager nm = (NotificationManager) context.GetSystemService(Context.NotificationService);
			nm.Notify(UnreadMessageNotificationId, notification);
		}

		private static void SetNotificationNoise(Notification notification, bool direct, ISharedPreferences sp) {
			// Noise is limited to one notification per five seconds. Example: noisy at t=0, quiet
			// at t=3, noisy again at t=7. The time is stamped before the direct check, so a
			// non-direct message also starts the window.
			bool canMakeNoise = (DateTime.UtcNow - LastNotificationTime).TotalSeconds > 5;
			if (canMakeNoise)
				LastNotificationTime = DateTime.UtcNow;
			canMakeNoise &= direct;

			// Sound and vibration also obey the user's preferences, which default to on.
			var makeSound = canMakeNoise && sp.GetBoolean (PreferenceKeys.NotificationSound, true);
			var vibrate = canMakeNoise && sp.GetBoolean (PreferenceKeys.NotificationVibration, true);
			var defaults = notification.Defaults;
			SetNotificationDefaultsFlag (makeSound, NotificationDefaults.Sound, ref defaults);
			SetNotificationDefaultsFlag (vibrate, NotificationDefaults.Vibrate, ref defaults);
			notification.Defaults = defaults;
		}

		/// <summary>
		/// Sets the flag in target when value is true and clears it otherwise, leaving the other
		/// default flags untouched.
		/// </summary>
		private static void SetNotificationDefaultsFlag(bool value, NotificationDefaults flag, ref NotificationDefaults target) {
			if (value) {
				target |= flag;
			} else {
				target &= ~flag;
			}
		}

		static void RemoveNotification(Context context)
		{
			NotificationManager nm = (NotificationManager)context.GetSystemService(Context.NotificationService);
			nm.Cancel(UnreadMessageNotificationId);
		}
	}
}
