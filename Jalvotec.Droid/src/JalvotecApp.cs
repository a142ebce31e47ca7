/*
 * Process-wide Android application object. It lazily creates the Session and counts started
 * activities to raise GlobalStart and GlobalStop, which switch the session on and off. It also
 * configures the image loader and handles memory-trim requests. It offers static toast and image
 * helpers and, as IJalvotecPlatform, hands the core library its platform services. As the update
 * checker's callback it opens the update offer screen.
 */
using System;
using Android.App;
using Android.OS;
using Android.Content;
using RestSharp;
using System.Collections.Generic;
using System.IO;
using Jalvotec.Core;
using Jalvotec.Droid.Network;
using Mindscape.Raygun4Net;
using Android.Views;
using Android.Widget;
using Android.Runtime;
using SQLite.Net.Interop;
using SQLite.Net.Platform.XamarinAndroid;
using Java.IO;
using Android.Provider;
using Android.Graphics.Drawables;
using Com.Nostra13.Universalimageloader.Core;
using Com.Nostra13.Universalimageloader.Cache.Memory.Impl;
using Environment = System.Environment;

namespace Jalvotec.Droid
{
	[Application]
	public class JalvotecApp : Application, IUpdateCheckerCallback, IJalvotecPlatform
	{
		/// <summary>
		/// Set in OnCreate, so it stays null until Android has created the application object.
		/// </summary>
		public static JalvotecApp Instance { get; private set; }

		/// <summary>
		/// Created in the static constructor. A Handler made without a looper argument binds to the
		/// looper of the thread that first touches this type.
		/// </summary>
		internal static readonly Handler Handler;

		const int MaxRooms = 1;
		private readonly Lazy<IAnalyticsService> _analyticsService = new Lazy<IAnalyticsService>(() => new FlurryAnalyticsService());
		
		static readonly string AnalyticsKey;

		/// <summary>
		/// Raised by ActivityStarted and lowered by ActivityStopped. IsInForeground and
		/// CheckForeground read it.
		/// </summary>
		int _startedActivitiesCount;
		const string JoinLaterKey = "JoinLater";
		private bool _registeredPushNotifications;


		readonly WebSocketFactory _webSocketFactory = new WebSocketFactory();
		public JalvotecApp(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
		{

		}

		static JalvotecApp() {
			AnalyticsKey = Configuration.ANDROID_FLURRY_API_KEY;
			var handler = new Handler();
			ThreadRunner.Init(new UIThreadRunner(handler));
			Handler = handler;
		}

		public IAnalyticsService AnalyticsService {
			get {
				return _analyticsService.Value;
			}
		}

		public event Action GlobalStart, GlobalStop;

		/// <summary>
		/// Kept in the private "temp" preferences file. Assigning null removes the key rather than
		/// storing an empty value. Apply writes the change in the background.
		/// </summary>
		public string JoinLater {
			get {
				var sp = GetSharedPreferences("temp", FileCreationMode.Private);
				return sp.GetString (JoinLaterKey, null);
			}
			set {
				var sp = GetSharedPreferences("temp", FileCreationMode.Private);
				var ed = sp.Edit ();
				if (value == null)
					ed.Remove (JoinLaterKey);
				else
					ed.PutString (JoinLaterKey, value);
				ed.Apply ();
			}
		}

		private Session _session;
		public Session Session {
			get {
				// Built on first read and reused afterwards. The GlobalStart and GlobalStop
				// handlers also reach it through this getter, so the first activity start can
				// create it.
				_session = _session ?? CreateSession ();
				return _session;
			}
		}

		public bool IsInForeground { get { return _startedActivitiesCount > 0; } }

		public override void OnCreate() {
			base.OnCreate ();
			ThreadRunner.Init(new UIThreadRunner(new Handler()));

			Instance = this;
			// The socket closes while no activity is started and reconnects when one starts.
			GlobalStart += () => Session.IsActive = true;
			GlobalStop += () => Session.IsActive = false;
			// When the secure Android ID is available it is passed to Raygun together with the
			// key; otherwise Raygun is attached with the key alone.
			var androidId = Android.Provider.Settings.Secure.GetString (this.ContentResolver, Android.Provider.Settings.Secure.AndroidId);
			if (androidId == null) {
				RaygunClient.Attach (Configuration.BRAMETIA_ANDROID_RAYGUN_API_KEY);
			} else {
				RaygunClient.Attach (Configuration.BRAMETIA_ANDROID_RAYGUN_API_KEY, androidId);
			}
			SetImageLoaderSettings ();
		    // The application itself is passed as the IUpdateCheckerCallback that the checker
		    // reports back to.
		    UpdateChecker.CheckForUpdatesInGooglePlay(this);
		}

		private void SetImageLoaderSettings() {
			// Images are cached both on disk and in memory, and are scaled exactly to the target
			// view.
			DisplayImageOptions defaultOptions = new DisplayImageOptions.Builder()
				.CacheOnDisc(true)
				.CacheInMemory(true)
				.ImageScaleType(Com.Nostra13.Universalimageloader.Core.Assist.ImageScaleType.Exactly)
				.Build();

			ImageLoaderConfiguration config = new ImageLoaderConfiguration.Builder(this)
				.DiscCacheSize(UniversalImageLoaderDiscCacheSize)
				.MemoryCache(new LruMemoryCache(UniversalImageLoaderMemoryCacheSize))
				.MemoryCacheSize(UniversalImageLoaderMemoryCacheSize)
				.DefaultDisplayImageOptions(defaultOptions)
				.Build();

			ImageLoader.Instance.Init(config);
		}

		/// <summary>
		/// 10 MiB for the disc cache. The 2 MiB memory figure sizes both the LRU cache and the
		/// configured memory limit.
		/// </summary>
		const int UniversalImageLoaderDiscCacheSize = 10 * 1024 * 1024;
		const int UniversalImageLoaderMemoryCacheSize = 2 * 1024 * 1024;

		/// <summary>
		/// Critical and Complete trim levels also run ClearMemoryCaches, while the moderate and low
		/// levels drop only the image memory cache. Any other level leaves the caches alone.
		/// </summary>
		public override void OnTrimMemory(TrimMemory level) {
			switch (level) {
			case TrimMemory.RunningCritical:
			case TrimMemory.Complete:
				ClearMemoryCaches();
				ImageLoader.Instance.ClearMemoryCache();
				break;
			case TrimMemory.RunningModerate:
			case TrimMemory.RunningLow:
			case TrimMemory.Moderate:
				ImageLoader.Instance.ClearMemoryCache();
				break;
			}
			base.OnTrimMemory (level);
		}

		private void ClearMemoryCaches() {
			
		}

		public static void DisplayImage(ImageView target, string url) {
			// Clearing the view first stops a reused ImageView from showing its previous picture
			// while the new URL loads.
			target.SetImageDrawable(new BitmapDrawable());
			ImageLoader.Instance.DisplayImage(url, target);
		}

		Session CreateSession() {
			// The database lives at <local app data>/Jalvotec/settings.db.
			var dirPath = Path.Combine (Environment.GetFolderPath (Environment.SpecialFolder.LocalApplicationData), "Jalvotec");
			var dbPath = Path.Combine (dirPath, "settings.db");
			return new Session (this, Configuration.BRAMETIA_REST_BASE_URL, Configuration.BRAMETIA_WS_URL, dbPath, MaxRooms);
		}

		/// <summary>
		/// All toast overloads use the application context, so they can be called without an
		/// activity. This one resolves a string resource id first.
		/// </summary>
		public static void ShowToast(int textId, bool isLong=false) {
			var c = global::Android.App.Application.Context;
			var text = c.Resources.GetString(textId);
			ShowToast(text, isLong);
		}

		/// <summary>
		/// Any object is shown through its ToString; OrgModifyingActivity passes a
		/// UserInputException this way.
		/// </summary>
		public static void ShowToast<T>(T text, bool isLong=false) {
			ShowToast(text.ToString(), isLong);
		}

		public static void ShowToast(string text, bool isLong=false) {
			Toast.MakeText(Android.App.Application.Context, text, isLong ? ToastLength.Long : ToastLength.Short).Show();
		}

		/// <summary>
		/// Runs once per process: after the registration intent is sent, the flag makes later calls
		/// return immediately.
		/// </summary>
		public void RegisterPushNotifications(Android.Content.Context c) {
			if (_registeredPushNotifications)
				return;
			var regIntent = new Intent("com.google.android.c2dm.intent.REGISTER");
			regIntent.SetPackage("com.google.android.gsf");
			regIntent.PutExtra("app", PendingIntent.GetBroadcast(this, 0, new Intent(), 0));   
			regIntent.PutExtra("sender", "YOUR_GCM_SENDER_ID");   
			c.StartService(regIntent);
			_registeredPushNotifications = true;
		}

		/// <summary>
		/// GlobalStart is raised whenever the count is 1 after a change, and GlobalStop when it
		/// reaches 0.
		/// </summary>
		private void CheckForeground() {
			if (_startedActivitiesCount == 1) {
				GlobalStart.Run();
			} else if (_startedActivitiesCount == 0) {
				GlobalStop.Run();
			}
		}

		/// <summary>
		/// Each activity must pair this with ActivityStopped, otherwise the count and the analytics
		/// sessions drift.
		/// </summary>
		public void ActivityStarted(Activity a) {
			_startedActivitiesCount++;
			CheckForeground();
			AnalyticsService.StartSession(a, AnalyticsKey);
		}

		public void ActivityStopped(Activity a) {
			_startedActivitiesCount--;
			CheckForeground();
			AnalyticsService.EndSession(a);
		}

		public void OfferUpdate (string thisVersion, string googlePlayVersion) {
			// NewTask is required because the intent is started from the application context
			// rather than from an activity.
			var intent = new Intent(this, typeof(UpdateOfferingActivity));
			intent.AddFlags(ActivityFlags.NewTask);
			intent.PutExtra("newVersion",googlePlayVersion);
			intent.PutExtra ("oldVersion", thisVersion);
			StartActivity(intent);
		}
		/// <summary>
		/// Directory, SqlitePlatform and RestSharp return a new object on every read, while
		/// WsFactory returns the one shared factory.
		/// </summary>
		public IDirectory Directory {
			get { return new PlatformDirectory(); }
		}

		public ISQLitePlatform SqlitePlatform {
			get { return new SQLitePlatformAndroid(); }
		}

		public Jalvotec.Core.IRestSharp RestSharp {
			get { return new RestSharpPlatform(); }
		}

		public IWebSocketFactory WsFactory {
			get { return _webSocketFactory; }
		}

		public string UserAgent {
			get { return "Jalvotec-Android"; }
		}

		public string DeviceType {
			get { return "android"; }
		}

		public string ApplicationVersion {
			get { return Configuration.VERSION; }
		}

		public bool ShouldInsertHrefsForInlineImages {
			get { return false; }
		}

		public string GetMD5(string src){
			return MD5.GetMD5(src);
		}
	}
}
