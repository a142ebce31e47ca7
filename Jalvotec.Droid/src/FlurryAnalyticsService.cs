/*
 * Implements the app's analytics interface by passing each call straight to the Flurry agent. The
 * only change is in SetUserId: it rejects null and sends the ID as Base64 of its UTF-8 bytes, so
 * "ab" becomes "YWI=".
 */
using System;
using Android.Content;
using System.Text;

namespace Jalvotec.Droid
{
	class FlurryAnalyticsService: IAnalyticsService
	{
		public FlurryAnalyticsService()
		{ }

		#region IAnalyticsService implementation

		public void StartSession (Context c, string apiKey)
		{
			Com.Flurry.Android.FlurryAgent.OnStartSession(c, apiKey);
		}

		public void EndSession (Context c)
		{
			Com.Flurry.Android.FlurryAgent.OnEndSession(c);
		}

		public void LogEvent(string eventName)
		{
			Com.Flurry.Android.FlurryAgent.LogEvent(eventName);
		}

		public void SetUserId (string userId)
		{
			if (userId == null) throw new ArgumentNullException ("userId");

			var encodedArray = Encoding.UTF8.GetBytes (userId);
			var encodedBase64 = Convert.ToBase64String (encodedArray);
			Com.Flurry.Android.FlurryAgent.SetUserId (encodedBase64);
		}
		
		#endregion
	}
}
