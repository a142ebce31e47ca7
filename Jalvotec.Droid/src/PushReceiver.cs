using Android.App;
using Android.Content;

namespace Jalvotec.Droid
{
	/// <summary>
	/// Takes the push service's broadcasts: the registration id goes to the session, and each
	/// pushed message to the unread-message notification. A message's extras are room_id,
	/// sender_name, text and direct ("true" for a dialog).
	/// </summary>
	[BroadcastReceiver(Permission = "com.google.android.c2dm.permission.SEND")]
	[IntentFilter(new[] { RegistrationAction, ReceiveAction }, Categories = new[] { "jalvotec.droid" })]
	public class PushReceiver : BroadcastReceiver
	{
		public const string RegistrationAction = "com.google.android.c2dm.intent.REGISTRATION";
		public const string ReceiveAction = "com.google.android.c2dm.intent.RECEIVE";

		public override void OnReceive(Context context, Intent intent)
		{
			switch (intent.Action)
			{
				case RegistrationAction:
					var token = intent.GetStringExtra("registration_id");
					if (token != null)
						JalvotecApp.Instance.Session.RegisterPushToken(token);
					break;
				case ReceiveAction:
					NotificationCreator.DisplayNotification(context, new MessageNotification
					{
						RoomId = intent.GetStringExtra("room_id"),
						SenderName = intent.GetStringExtra("sender_name"),
						Text = intent.GetStringExtra("text"),
						IsDirect = intent.GetStringExtra("direct") == "true"
					});
					break;
			}
		}
	}
}
