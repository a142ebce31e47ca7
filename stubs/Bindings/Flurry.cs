// Plain stand-in for the Flurry Analytics Android binding (Com.Flurry.Android.FlurryAgent):
// it sends nothing anywhere; it keeps what it is given so a run or a test can read it.
using System.Collections.Generic;
using Android.Content;

namespace Com.Flurry.Android
{
	public static class FlurryAgent
	{
		static readonly object Gate = new object ();
		static readonly List<string> events = new List<string> ();

		public static string ApiKey { get; private set; }
		public static string UserId { get; private set; }
		public static int OpenSessions { get; private set; }

		public static IReadOnlyList<string> Events {
			get { lock (Gate) return events.ToArray (); }
		}

		public static void OnStartSession (Context context, string apiKey)
		{
			lock (Gate) { ApiKey = apiKey; OpenSessions++; }
		}

		public static void OnEndSession (Context context)
		{
			lock (Gate) { if (OpenSessions > 0) OpenSessions--; }
		}

		public static void LogEvent (string eventName)
		{
			lock (Gate) events.Add (eventName);
		}

		public static void SetUserId (string userId)
		{
			lock (Gate) UserId = userId;
		}
	}
}
