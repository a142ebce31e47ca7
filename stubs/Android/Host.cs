// Plain stand-in for the Android framework (Mono.Android): the host, i.e. the system's part, so the
// app runs on machines without Android. A console "Device" program drives it: it registers the
// app's Resources folder and Resource class, creates the Application, starts the launcher activity,
// runs the one UI thread's queue, reads the screen, taps and types, and answers what Android would
// have handed to other apps (notifications, toasts, ACTION_VIEW and market links, camera and file
// requests, the push REGISTER intent, broadcasts).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.OS;
using Android.Util;
using Android.Views;
using Android.Views.InputMethods;
using Android.Webkit;
using Android.Widget;

namespace Android.App
{
	public static class AndroidHost
	{
		// ---------------- records of what reached the system ----------------

		public sealed class ToastRecord
		{
			internal ToastRecord(string text, ToastLength length) { Text = text; Length = length; Time = DateTime.Now; }
			public string Text { get; }
			public ToastLength Length { get; }
			public DateTime Time { get; }
			public override string ToString() => "Toast: " + Text;
		}

		public enum RequestKind { Activity, Service }

		// An intent meant for another app or service (a browser, the store, the camera, a file picker, GCM).
		public sealed class ExternalRequest
		{
			internal ExternalRequest(RequestKind kind, Intent intent, Activity requester, int requestCode, FragmentBase fragment)
			{ Kind = kind; Intent = intent; Requester = requester; RequestCode = requestCode; Fragment = fragment; }
			public RequestKind Kind { get; }
			public Intent Intent { get; }
			// For a chooser, the intent it offers; else the intent itself.
			public Intent Target => Intent.Action == Intent.ActionChooser ? Intent.GetParcelableExtra(Intent.ExtraIntent) as Intent ?? Intent : Intent;
			public Activity Requester { get; }
			public int RequestCode { get; }
			internal FragmentBase Fragment { get; }
			// True when the app waits for a result (StartActivityForResult).
			public bool WantsResult => RequestCode >= 0;
			public bool Answered { get; internal set; }
			public override string ToString() => Kind + (WantsResult ? " for result #" + RequestCode : "") + ": " + Target;
		}

		internal sealed class PendingResult { public Activity Requester; public int RequestCode; public FragmentBase Fragment; }

		public static readonly List<ToastRecord> Toasts = new List<ToastRecord>();
		public static readonly Dictionary<int, Notification> Notifications = new Dictionary<int, Notification>();
		public static readonly List<ExternalRequest> ExternalRequests = new List<ExternalRequest>();
		public static readonly List<Intent> Broadcasts = new List<Intent>();
		public static readonly List<string> Logcat = new List<string>();
		// Gets every log line as it is written, if set.
		public static Action<string> LogSink { get; set; }

		// ---------------- settings ----------------

		public static string PackageName { get; set; } = "com.jalvotec.droid";
		public static string ApplicationLabel { get; set; } = "Jalvotec";
		public static string ExternalStorageRoot { get; set; } = Path.Combine(Path.GetTempPath(), "android-standin-sdcard");
		public static readonly Dictionary<string, string> SecureSettings = new Dictionary<string, string> { ["android_id"] = "0123456789abcdef" };
		public static string Clipboard { get; set; }
		public static DisplayMetrics DisplayMetrics { get; } = new DisplayMetrics();
		public static int StatusBarHeight { get; set; } = 50;
		public static int KeyboardHeight { get; set; } = 800;
		public static bool KeyboardShown { get; private set; }
		public static int MaxScriptsKept { get; set; } = 200;
		// Whether some other app would handle an intent (PackageManager.QueryIntentActivities).
		public static Func<Intent, bool> CanHandleExternally { get; set; } = intent => true;
		// After a page under file:///android_asset/ finishes loading, the host navigates the web view
		// to this URL, as the app's pages do once their script has run. Null: the Device does it.
		public static string PageReadySignal { get; set; } = "console:_loaded";

		internal static readonly ResourceTable Table = new ResourceTable();
		internal static readonly Resources Resources = new Resources();
		internal static readonly AssetManager Assets = new AssetManager();
		internal static readonly ContentResolver ContentResolver = new ContentResolver();
		internal static readonly PackageManager PackageManager = new PackageManager();
		static readonly NotificationManager NotificationManagerInstance = new NotificationManager();
		static readonly ClipboardManager ClipboardInstance = new ClipboardManager();
		static readonly InputMethodManager InputMethodInstance = new InputMethodManager();
		static string _assetsDir;

		// Names the app's Resources folder (layout/, menu/, values/) and its generated Resource class.
		public static void RegisterResources(string resourcesDir, Type resourceClass) => Table.Register(resourcesDir, resourceClass);

		// Names the app's Assets folder (file:///android_asset/ and AssetManager).
		public static void RegisterAssets(string assetsDir) => _assetsDir = assetsDir;

		internal static string AssetPath(string name) => _assetsDir == null ? null : Path.Combine(_assetsDir, name.TrimStart('/'));

		// ---------------- the UI thread ----------------

		static readonly Stopwatch Clock = Stopwatch.StartNew();
		static long _offset;
		static Handler _uiHandler;

		internal static long NowMillis => Clock.ElapsedMilliseconds + Interlocked.Read(ref _offset);
		internal static Handler UiHandler => _uiHandler ?? (_uiHandler = new Handler(Looper.MainLooper));
		public static bool IsUiThread => Looper.MainLooper.Thread == null || Looper.MainLooper.Thread == Thread.CurrentThread;

		sealed class UiContext : SynchronizationContext
		{
			public override void Post(SendOrPostCallback d, object state) => UiHandler.Post(() => d(state));
			public override void Send(SendOrPostCallback d, object state)
			{
				if (IsUiThread) { d(state); return; }
				using (var done = new ManualResetEventSlim())
				{
					UiHandler.Post(() => { try { d(state); } finally { done.Set(); } });
					done.Wait();
				}
			}
			public override SynchronizationContext CreateCopy() => this;
		}

		// Makes the calling thread the UI thread: the main looper's thread, with a synchronization
		// context that posts to it (so 'await' in the app comes back to the UI queue).
		public static void Init()
		{
			if (Looper.MainLooper.Thread == Thread.CurrentThread) return;
			Looper.MainLooper.Thread = Thread.CurrentThread;
			SynchronizationContext.SetSynchronizationContext(new UiContext());
		}

		// Runs every queued action that is due, including those they post; returns how many ran.
		public static int RunPending()
		{
			Init();
			var count = 0;
			Looper.Message m;
			while ((m = Looper.MainLooper.TakeDue()) != null)
			{
				m.Action();
				if (++count > 200000) throw new InvalidOperationException("The UI queue does not settle");
			}
			return count;
		}

		// Moves the clock on (for PostDelayed actions) and runs what became due.
		public static int AdvanceTime(TimeSpan span)
		{
			Interlocked.Add(ref _offset, (long)span.TotalMilliseconds);
			return RunPending();
		}

		// Runs the queue for a span of wall-clock time, waiting for posts from other threads.
		public static void RunFor(TimeSpan span) => RunUntil(() => false, span);

		// Runs the queue until the condition holds (true) or the time is up (false).
		public static bool RunUntil(Func<bool> condition, TimeSpan timeout)
		{
			var deadline = NowMillis + (long)timeout.TotalMilliseconds;
			while (true)
			{
				RunPending();
				if (condition()) return true;
				var now = NowMillis;
				if (now >= deadline) return false;
				var next = Looper.MainLooper.NextDue();
				var wait = Math.Min(deadline - now, next.HasValue ? Math.Max(1, next.Value - now) : 50);
				lock (Looper.MainLooper.Lock) Monitor.Wait(Looper.MainLooper.Lock, (int)Math.Min(wait, 50));
			}
		}

		// Number of actions waiting in the UI queue (due or not).
		public static int QueuedCount => Looper.MainLooper.Count;

		internal static int WriteLog(string level, string tag, string message)
		{
			var line = level + "/" + tag + ": " + message;
			lock (Logcat)
			{
				Logcat.Add(line);
				if (Logcat.Count > 1000) Logcat.RemoveAt(0);
			}
			LogSink?.Invoke(line);
			return 0;
		}

		// ---------------- application and activities ----------------

		static readonly List<Activity> Stack = new List<Activity>();

		public static Application Application => Application.Context as Application;
		// The activities from bottom to top.
		public static IReadOnlyList<Activity> BackStack => Stack.ToList();
		public static Activity TopActivity => Stack.LastOrDefault(a => !a.Destroyed);

		static IEnumerable<Type> AllTypes() => AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic)
			.SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null).ToArray(); } });

		// Creates the app's [Application] class (by its (IntPtr, JniHandleOwnership) constructor, or a
		// parameterless one), makes it Application.Context and runs its OnCreate.
		public static Application CreateApplication(Type applicationType = null)
		{
			Init();
			applicationType = applicationType ?? AllTypes().FirstOrDefault(t => typeof(Application).IsAssignableFrom(t) && t.GetCustomAttribute<ApplicationAttribute>() != null) ?? typeof(Application);
			var jni = applicationType.GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(IntPtr), typeof(Android.Runtime.JniHandleOwnership) }, null);
			var app = jni != null ? (Application)jni.Invoke(new object[] { IntPtr.Zero, Android.Runtime.JniHandleOwnership.DoNotTransfer }) : (Application)Activator.CreateInstance(applicationType, true);
			var label = applicationType.GetCustomAttribute<ApplicationAttribute>()?.Label;
			if (label != null) ApplicationLabel = label;
			Application.Context = app;
			app.OnCreate();
			return app;
		}

		// Starts the activity marked [Activity(MainLauncher = true)] (or the given type), before the
		// starts the Application's OnCreate queued, as on a phone, and runs the queue.
		public static Activity StartMainActivity(Type activityType = null)
		{
			activityType = activityType ?? AllTypes().FirstOrDefault(t => typeof(Activity).IsAssignableFrom(t) && t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true)
				?? throw new InvalidOperationException("No activity has [Activity(MainLauncher = true)]");
			var context = Application.Context ?? CreateApplication();
			Launch(activityType, new Intent(context, activityType).SetAction(Intent.ActionMain).AddCategory(Intent.CategoryLauncher).AddFlags(ActivityFlags.NewTask), null, -1, null);
			RunPending();
			return TopActivity;
		}

		static Activity ActivityOf(Context c)
		{
			while (c != null && !(c is Activity) && c is ContextWrapper w && w.BaseContext != c) c = w.BaseContext;
			return c as Activity;
		}

		internal static bool IsDialogTheme(string theme) => theme != null && theme.IndexOf("Dialog", StringComparison.OrdinalIgnoreCase) >= 0;

		internal static void StartActivity(Context from, Intent intent, int requestCode, FragmentBase fragment)
		{
			var requester = ActivityOf(from) ?? fragment?.HostActivity;
			var type = intent.ComponentType;
			if (type != null && typeof(Activity).IsAssignableFrom(type))
			{
				var copy = new Intent(intent);
				UiHandler.Post(() => Launch(type, copy, requester, requestCode, fragment));
				return;
			}
			lock (ExternalRequests) ExternalRequests.Add(new ExternalRequest(RequestKind.Activity, intent, requester, requestCode, fragment));
			WriteLog("I", "ActivityManager", "START (other app) " + intent);
		}

		static void Launch(Type type, Intent intent, Activity requester, int requestCode, FragmentBase fragment)
		{
			var attr = type.GetCustomAttribute<ActivityAttribute>();
			var mode = attr?.LaunchMode ?? LaunchMode.Multiple;
			var flags = intent.Flags;
			var existing = Stack.LastOrDefault(a => a.GetType() == type && !a.IsFinishing && !a.Destroyed);
			if (existing != null)
			{
				var clear = (flags & ActivityFlags.ClearTop) != 0 || mode == LaunchMode.SingleTask || mode == LaunchMode.SingleInstance;
				var reuse = (flags & ActivityFlags.SingleTop) != 0 || mode != LaunchMode.Multiple;
				if (clear)
				{
					foreach (var above in Stack.Skip(Stack.IndexOf(existing) + 1).Reverse().ToList()) Destroy(above, false);
					if (reuse) { DeliverNewIntent(existing, intent); return; }
					Destroy(existing, false);
				}
				else if (existing == TopActivity && reuse)
				{
					DeliverNewIntent(existing, intent);
					return;
				}
			}

			var previous = TopActivity;
			if (previous != null && previous.Resumed) Pause(previous);
			var activity = (Activity)Activator.CreateInstance(type);
			activity.Attach(Application.Context, intent);
			if (requestCode >= 0) activity.ResultTarget = new PendingResult { Requester = requester, RequestCode = requestCode, Fragment = fragment };
			Stack.Add(activity);
			WriteLog("I", "ActivityManager", "START " + intent);
			activity.OnCreate(null);
			if (activity.IsFinishing) { Destroy(activity, true); return; }
			activity.OnStart();
			activity.Started = true;
			activity.OnPostCreate(null);
			activity.Window.Show();
			Resume(activity);
			activity.InvalidateOptionsMenu();
			if (previous != null && previous.Started && !IsDialogTheme(attr?.Theme)) Stop(previous);
		}

		static void DeliverNewIntent(Activity a, Intent intent)
		{
			var resumed = a.Resumed;
			if (resumed) Pause(a);
			var top = TopActivity;
			if (top != a && top != null && top.Resumed) Pause(top);
			a.OnNewIntent(intent);
			if (!a.Started) { a.OnRestart(); a.OnStart(); a.Started = true; }
			Resume(a);
			if (top != a && top != null && top.Started) Stop(top);
		}

		static void Pause(Activity a) { a.OnPause(); a.Resumed = false; }
		static void Stop(Activity a) { a.OnStop(); a.Started = false; }

		static void Resume(Activity a)
		{
			if (!a.Started) { a.OnRestart(); a.OnStart(); a.Started = true; }
			a.OnResume();
			a.PlatformFragments.ExecutePending();
			a.PlatformFragments.Dispatch(FragmentManagerCore.ResumedState);
			a.OnPostResume();
			a.Resumed = true;
			ScheduleLayout(a.Window);
		}

		internal static void FinishActivity(Activity a)
		{
			if (a.IsFinishing) return;
			a.IsFinishing = true;
			UiHandler.Post(() => Destroy(a, true));
		}

		// Ends a run as the phone ending the app's process would: every activity is destroyed from
		// the top, then the queue, the records and the preferences kept in memory are dropped.
		public static void Reset()
		{
			Init();
			while (TopActivity != null) Destroy(TopActivity, false);
			lock (Looper.MainLooper.Lock) Looper.MainLooper.Clear();
			DialogList.Clear();
			lock (Prefs) Prefs.Clear();
			lock (Toasts) Toasts.Clear();
			lock (Notifications) Notifications.Clear();
			lock (ExternalRequests) ExternalRequests.Clear();
			lock (Broadcasts) Broadcasts.Clear();
			_toastsShown = _requestsShown = 0;
		}

		// Pause, hand back a result, resume the one below (if asked), stop, destroy.
		static void Destroy(Activity a, bool resumeBelow)
		{
			if (!Stack.Contains(a) || a.Destroyed) return;
			a.IsFinishing = true;
			var wasTop = a == TopActivity;
			if (a.Resumed) Pause(a);
			Stack.Remove(a);
			var target = a.ResultTarget;
			if (target?.Requester != null && !target.Requester.Destroyed) DeliverResult(target.Requester, target.Fragment, target.RequestCode, a.ResultCode, a.ResultData);
			var below = TopActivity;
			if (resumeBelow && wasTop && below != null && !below.Resumed && !below.IsFinishing) Resume(below);
			if (a.Started) Stop(a);
			a.OnDestroy();
			a.Destroyed = true;
			foreach (var d in Dialogs.Where(d => d.OwnerActivity == a).ToList()) d.Hide();
			a.Window.Hide();
			WriteLog("I", "ActivityManager", "DESTROY " + a.GetType().Name);
		}

		static void DeliverResult(Activity requester, FragmentBase fragment, int requestCode, Result result, Intent data)
		{
			if (fragment != null && fragment.IsAdded) fragment.DispatchActivityResult(requestCode, result, data);
			else requester.OnActivityResult(requestCode, result, data);
		}

		// Answers a StartActivityForResult that went to another app.
		public static void AnswerActivityResult(ExternalRequest request, Result result, Intent data = null)
		{
			if (!request.WantsResult || request.Answered) throw new InvalidOperationException("That request waits for no result: " + request);
			request.Answered = true;
			UiHandler.Post(() =>
			{
				if (request.Requester != null && !request.Requester.Destroyed) DeliverResult(request.Requester, request.Fragment, request.RequestCode, result, data);
			});
			RunPending();
		}

		// Answers a file pick (ACTION_GET_CONTENT) with a local file, given to the app as a content:// URI.
		public static void AnswerFilePick(ExternalRequest request, string filePath)
			=> AnswerActivityResult(request, Result.Ok, new Intent().SetData(AddContentFile(filePath)));

		// Answers a camera request: copies the image to the file named by its EXTRA_OUTPUT, then Ok.
		public static void AnswerCamera(ExternalRequest request, string imagePath)
		{
			var output = request.Target.GetParcelableExtra(Android.Provider.MediaStore.ExtraOutput) as Android.Net.Uri;
			var path = output == null ? null : ResolveUriToFile(output);
			if (path != null)
			{
				Directory.CreateDirectory(Path.GetDirectoryName(path));
				File.Copy(imagePath, path, true);
			}
			AnswerActivityResult(request, Result.Ok, null);
		}

		// The requests still waiting for a result.
		public static IReadOnlyList<ExternalRequest> PendingRequests { get { lock (ExternalRequests) return ExternalRequests.Where(r => r.WantsResult && !r.Answered).ToList(); } }

		// Back: closes the keyboard, else the top dialog (if cancelable), else collapses an expanded
		// action view, else goes to the activity's OnBackPressed.
		public static void Back()
		{
			if (KeyboardShown) SetKeyboard(false);
			else if (TopDialog != null) TopDialog.OnBackPressed();
			else if (TopActivity?.ActionBar?.ExpandedItem?.CollapseActionView() == true) ShowExpandedActionView(TopActivity);
			else TopActivity?.OnBackPressed();
			RunPending();
		}

		// The action bar's Up button (Android.Resource.Id.Home).
		public static bool PressUp()
		{
			var a = TopActivity;
			if (a == null) return false;
			var ok = SelectMenuItem(a, new Android.Views.MenuItem(0, Android.Resource.Id.Home, 0, "Up"));
			RunPending();
			return ok;
		}

		// Sends the app a trim-memory signal.
		public static void TrimMemory(TrimMemory level) { Application?.OnTrimMemory(level); RunPending(); }

		// ---------------- services, broadcasts, notifications, toasts ----------------

		internal static ComponentName StartService(Context from, Intent intent)
		{
			lock (ExternalRequests) ExternalRequests.Add(new ExternalRequest(RequestKind.Service, intent, ActivityOf(from), -1, null));
			WriteLog("I", "ActivityManager", "START SERVICE " + intent);
			return new ComponentName(intent.Package ?? PackageName, intent.Action ?? "service");
		}

		static readonly List<KeyValuePair<BroadcastReceiver, IntentFilter>> Registered = new List<KeyValuePair<BroadcastReceiver, IntentFilter>>();
		internal static void RegisterReceiver(BroadcastReceiver r, IntentFilter f) => Registered.Add(new KeyValuePair<BroadcastReceiver, IntentFilter>(r, f));
		internal static void UnregisterReceiver(BroadcastReceiver r) => Registered.RemoveAll(kv => kv.Key == r);

		// Sends a broadcast as the system or another app would: to the receiver class it names, or
		// to registered receivers and [BroadcastReceiver] classes whose [IntentFilter] has its action.
		public static void SendBroadcast(Intent intent) { SendBroadcast(Application.Context, intent); RunPending(); }

		internal static void SendBroadcast(Context from, Intent intent)
		{
			lock (Broadcasts) Broadcasts.Add(intent);
			UiHandler.Post(() =>
			{
				var context = Application.Context ?? from;
				var type = intent.ComponentType;
				if (type != null)
				{
					if (typeof(BroadcastReceiver).IsAssignableFrom(type)) ((BroadcastReceiver)Activator.CreateInstance(type)).OnReceive(context, intent);
					return;
				}
				foreach (var kv in Registered.ToList()) if (kv.Value.HasAction(intent.Action)) kv.Key.OnReceive(context, intent);
				foreach (var t in AllTypes().Where(t => typeof(BroadcastReceiver).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<BroadcastReceiverAttribute>() != null))
					if (t.GetCustomAttributes<IntentFilterAttribute>().Any(f => f.Actions != null && f.Actions.Contains(intent.Action)))
						((BroadcastReceiver)Activator.CreateInstance(t)).OnReceive(context, intent);
			});
		}

		internal static void ShowToast(string text, ToastLength length)
		{
			lock (Toasts) Toasts.Add(new ToastRecord(text, length));
			WriteLog("I", "Toast", text);
		}

		internal static void PostNotification(int id, Notification n) { lock (Notifications) Notifications[id] = n; }
		internal static void CancelNotification(int id) { lock (Notifications) Notifications.Remove(id); }

		// The user taps a notification: its content intent is sent (and it goes if auto-cancel).
		public static bool TapNotification(int id)
		{
			Notification n;
			lock (Notifications) if (!Notifications.TryGetValue(id, out n)) return false;
			if ((n.Flags & NotificationFlags.AutoCancel) != 0) CancelNotification(id);
			n.ContentIntent?.Send();
			RunPending();
			return true;
		}

		// The user swipes a notification away: it goes and its delete intent is sent.
		public static bool SwipeNotification(int id)
		{
			Notification n;
			lock (Notifications) if (!Notifications.TryGetValue(id, out n)) return false;
			CancelNotification(id);
			n.DeleteIntent?.Send();
			RunPending();
			return true;
		}

		// ---------------- preferences, services, content ----------------

		// Where each preferences file is kept, as Android keeps them on the device; null keeps them in memory only.
		public static string PreferencesFolder { get; set; }

		static readonly Dictionary<string, SharedPreferences> Prefs = new Dictionary<string, SharedPreferences>();

		internal static ISharedPreferences GetPreferences(string name)
		{
			lock (Prefs) return Prefs.TryGetValue(name, out var p) ? p : Prefs[name] = new SharedPreferences(PreferencesFolder == null ? null : Path.Combine(PreferencesFolder, name + ".json"));
		}

		// The contents of a preferences file (the default one is PACKAGE_preferences).
		public static IDictionary<string, object> PreferencesOf(string name) => GetPreferences(name).All;

		internal static Java.Lang.Object GetSystemService(Context context, string name)
		{
			switch (name)
			{
				case Context.NotificationService: return NotificationManagerInstance;
				case Context.ClipboardService: return ClipboardInstance;
				case Context.InputMethodService: return InputMethodInstance;
				case Context.LayoutInflaterService: return LayoutInflater.From(context);
				case Context.WindowService: return WindowManagerImpl.Instance;
				default: return null;
			}
		}

		static readonly Dictionary<string, string> ContentFiles = new Dictionary<string, string>();

		// Makes a content:// URI standing for a local file, as a provider would hand out.
		public static Android.Net.Uri AddContentFile(string filePath)
		{
			lock (ContentFiles)
			{
				var uri = "content://" + PackageName + ".host/files/" + (ContentFiles.Count + 1);
				ContentFiles[uri] = Path.GetFullPath(filePath);
				return Android.Net.Uri.Parse(uri);
			}
		}

		internal static string ResolveUriToFile(Android.Net.Uri uri)
		{
			var s = uri?.ToString();
			if (s == null) return null;
			if (s.StartsWith("file://")) return uri.Path;
			lock (ContentFiles) return ContentFiles.TryGetValue(s, out var p) ? p : null;
		}

		// ---------------- windows, layout, keyboard, dialogs ----------------

		static readonly HashSet<Window> LayoutPending = new HashSet<Window>();
		static readonly List<Dialog> DialogList = new List<Dialog>();

		// Dialogs showing, bottom to top.
		public static IReadOnlyList<Dialog> Dialogs => DialogList.ToList();
		public static Dialog TopDialog => DialogList.LastOrDefault();

		internal static void DialogShown(Dialog d) { DialogList.Remove(d); DialogList.Add(d); ScheduleLayout(d.Window); }
		internal static void DialogGone(Dialog d) => DialogList.Remove(d);

		internal static void ScheduleLayout(Window window)
		{
			lock (LayoutPending) if (!LayoutPending.Add(window)) return;
			UiHandler.Post(() =>
			{
				lock (LayoutPending) LayoutPending.Remove(window);
				if (window.Showing) Layouter.Run(window);
			});
		}

		internal static void SetKeyboard(bool shown)
		{
			if (KeyboardShown == shown) return;
			KeyboardShown = shown;
			foreach (var a in Stack.Where(a => a.Started)) ScheduleLayout(a.Window);
			foreach (var d in DialogList) ScheduleLayout(d.Window);
		}

		// The root of what is on top: the top dialog's window, else the top activity's.
		public static View ScreenRoot => TopDialog?.Window.DecorView ?? TopActivity?.Window.DecorView;

		// The view and all views under it, depth first.
		public static IEnumerable<View> AllViews(View root)
		{
			if (root == null) yield break;
			yield return root;
			if (root is ViewGroup g)
				foreach (var c in g.Children.ToList())
					foreach (var v in AllViews(c)) yield return v;
		}

		// The first shown view with this id on the top screen (dialog first).
		public static View FindView(int id)
		{
			foreach (var root in new[] { TopDialog?.Window.DecorView, TopActivity?.Window.DecorView })
			{
				var v = AllViews(root).FirstOrDefault(x => x.Id == id && x.IsShown);
				if (v != null) return v;
			}
			return null;
		}

		// The name of a view id from the Resource class (or android:name), or null.
		public static string IdName(int id) => Table.NameOfId(id);

		// The id for a name in the Resource class's Id table, or null.
		public static int? IdOf(string name) => Table.Lookup("id", name);

		// ---------------- taps and typing ----------------

		// A tap: goes to the view or its nearest ancestor that takes taps (click or touch handlers,
		// clickable, a button or text field), or to the list row holding it. Touch (down, up), focus
		// and click follow as on a phone; x is where on the view (default the middle).
		public static bool Tap(View view, float? x = null)
		{
			if (view == null || !view.IsShown) return false;
			for (var t = view; t != null; t = t.ParentGroup)
			{
				if (!t.Enabled) return false;
				if (t.HasClickHandlers || t.Clickable)
				{
					var px = x ?? t.Width / 2f;
					var handled = t.DispatchTouch(MotionEvent.Obtain(0, 0, MotionEventActions.Down, px, t.Height / 2f, 0));
					handled |= t.DispatchTouch(MotionEvent.Obtain(0, 0, MotionEventActions.Up, px, t.Height / 2f, 0));
					if (!handled)
					{
						if (t.FocusableInTouchMode) t.RequestFocus();
						if (t is EditText) SetKeyboard(true);
						t.PerformClick();
					}
					RunPending();
					return true;
				}
				if (t.ParentGroup is AdapterView list)
				{
					var index = list.Children.IndexOf(t);
					var position = list.ShownPositions().ElementAtOrDefault(index);
					return TapRow(list, position);
				}
			}
			return false;
		}

		// Taps the view with this id on the top screen.
		public static bool Tap(int id) => Tap(FindView(id));

		// A long press: LongClick handlers, else the view's context menu (see ContextMenu).
		public static bool LongPress(View view)
		{
			if (view == null || !view.IsShown) return false;
			if (!view.PerformLongClick()) OpenContextMenu(view);
			RunPending();
			return true;
		}

		// Types into a text field at its cursor (replacing the selection), focusing it first.
		public static bool Type(TextView view, string text, bool replaceAll = false)
		{
			if (view == null || !view.IsShown || !view.Enabled) return false;
			view.RequestFocus();
			if (view is EditText) SetKeyboard(true);
			int a = Math.Min(view.SelectionStart, view.SelectionEnd), b = Math.Max(view.SelectionStart, view.SelectionEnd);
			if (replaceAll) { a = 0; b = view.Text.Length; }
			view.Replace(a, b, text, null, false);
			RunPending();
			return true;
		}

		// The keyboard's action key (Done, Search...) on a text field.
		public static void PressImeAction(TextView view, ImeAction? action = null)
		{
			view.OnEditorAction(action ?? (view.ImeOptions != ImeAction.Unspecified ? view.ImeOptions : ImeAction.Done));
			RunPending();
		}

		// The rows a list (or spinner) shows now, built from its adapter.
		public static IReadOnlyList<View> Rows(AdapterView list)
		{
			list.LayoutChildrenIfNeeded();
			return list.Children.ToList();
		}

		// A tap on a list row: choice mode, then ItemClick.
		public static bool TapRow(AdapterView list, int position)
		{
			var adapter = list.RawAdapter;
			if (adapter == null || position < 0 || position >= adapter.Count) return false;
			if (adapter is IListAdapter la && !la.IsEnabled(position)) return false;
			if (list is AbsSpinner spinner) spinner.SetSelection(position);
			else list.PerformItemClick(list.RowView(position), position, adapter.GetItemId(position));
			RunPending();
			return true;
		}

		// ---------------- menus ----------------

		// The activity's options menu, built (OnCreateOptionsMenu, fragments, OnPrepareOptionsMenu) when invalid.
		public static IMenu OptionsMenuOf(Activity a)
		{
			if (a.OptionsMenu != null && !a.MenuInvalid) return a.OptionsMenu;
			a.MenuInvalid = false;
			var menu = new Android.Views.Menu();
			var inflater = a.MenuInflater;
			var show = a.OnCreateOptionsMenu(menu);
			foreach (var f in MenuFragments(a)) f.OnCreateOptionsMenu(menu, inflater);
			a.OnPrepareOptionsMenu(menu);
			foreach (var f in MenuFragments(a)) f.OnPrepareOptionsMenu(menu);
			a.OptionsMenu = show ? menu : new Android.Views.Menu();
			return a.OptionsMenu;
		}

		// Shows the menu's expanded action view in the action bar, or none; a rebuilt menu starts collapsed.
		static void ShowExpandedActionView(Activity a)
		{
			var menu = OptionsMenuOf(a);
			a.ActionBar?.ShowExpanded(Enumerable.Range(0, menu.Size()).Select(menu.GetItem).FirstOrDefault(i => i.IsActionViewExpanded && i.ActionView != null));
		}

		static IEnumerable<FragmentBase> MenuFragments(Activity a)
			=> a.PlatformFragments.AllFragments().Concat(a.SupportFragments?.AllFragments() ?? Enumerable.Empty<FragmentBase>())
				.Where(f => f.HasOptionsMenu && f.MenuVisible && f.IsAdded && f.State >= FragmentManagerCore.CreatedState).ToList();

		// Chooses an options-menu item of the top activity by id.
		public static bool ChooseMenuItem(int itemId)
		{
			var a = TopActivity;
			if (a == null) return false;
			var item = OptionsMenuOf(a).FindItem(itemId) as Android.Views.MenuItem;
			if (item == null || !item.IsVisible || !item.IsEnabled) return false;
			var ok = SelectMenuItem(a, item);
			if ((item.ShowAs & ShowAsAction.CollapseActionView) != 0 && item.ActionView != null) ok |= item.ExpandActionView();
			RunPending();
			ShowExpandedActionView(a);
			return ok;
		}

		static bool SelectMenuItem(Activity a, Android.Views.MenuItem item)
		{
			if (item.ClickListener != null && item.ClickListener.OnMenuItemClick(item)) return true;
			if (a.OnOptionsItemSelected(item)) return true;
			foreach (var f in MenuFragments(a)) if (f.OnOptionsItemSelected(item)) return true;
			return false;
		}

		// The context menu open now (after LongPress), or null.
		public static IContextMenu ContextMenu { get; private set; }
		static View _contextMenuView;

		public static IContextMenu OpenContextMenu(View view)
		{
			var menu = new Android.Views.Menu();
			view.OnCreateContextMenu(menu);
			_contextMenuView = view;
			ContextMenu = menu.Size() > 0 ? menu : null;
			return ContextMenu;
		}

		public static bool ChooseContextMenuItem(int itemId)
		{
			var item = ContextMenu?.FindItem(itemId) as Android.Views.MenuItem;
			ContextMenu = null;
			if (item == null) return false;
			var ok = item.ClickListener != null && item.ClickListener.OnMenuItemClick(item);
			if (!ok) ok = ActivityOf(_contextMenuView?.Context)?.OnContextItemSelected(item) ?? false;
			RunPending();
			return ok;
		}

		// ---------------- web views ----------------

		static readonly Dictionary<WebView, int> ScrollY = new Dictionary<WebView, int>();

		// The scripts the app sent to a web view since its page loaded (the last MaxScriptsKept).
		public static IReadOnlyList<string> ScriptsOf(WebView view) => view.Scripts.ToList();

		internal static void PageLoaded(WebView view, string url)
		{
			UiHandler.Post(() =>
			{
				if (view.Url != url) return;
				view.Client?.OnPageFinished(view, url);
				if (PageReadySignal != null && url != null && url.StartsWith("file:///android_asset/", StringComparison.Ordinal)) Navigate(view, PageReadySignal);
			});
		}

		// The page navigates (a link, a redirect, a "console:" message): the WebViewClient may take
		// it (ShouldOverrideUrlLoading), else the web view loads it. Returns true if the client took it.
		public static bool Navigate(WebView view, string url)
		{
			var taken = view.Client != null && view.Client.ShouldOverrideUrlLoading(view, url);
			if (!taken) view.LoadUrl(url);
			return taken;
		}

		// The page calls alert(message).
		public static bool JsAlert(WebView view, string message)
			=> view.ChromeClient != null && view.ChromeClient.OnJsAlert(view, view.Url, message, new JsResult());

		// The page scrolls to 'top' (pixels); contentHeight sets the page's height if given.
		public static void ScrollWebView(WebView view, int top, int? contentHeight = null)
		{
			if (contentHeight.HasValue) view.ContentHeightValue = contentHeight.Value;
			ScrollY.TryGetValue(view, out var old);
			ScrollY[view] = top;
			view.OnScrollChanged(0, top, 0, old);
			RunPending();
		}

		// A long press on a link in the page: sets the hit test and opens the context menu.
		public static IContextMenu LongPressLink(WebView view, string url, Android.Webkit.HitTestResult type = Android.Webkit.HitTestResult.SrcAnchor)
		{
			view.HitTest = new WebView.HitTestResult(type, url);
			return OpenContextMenu(view);
		}

		// ---------------- the screen as text ----------------

		static int _toastsShown, _requestsShown;
		static string _clipboardShown;

		// The screen as lines of text: the top activity (title, options menu), its views (type, id,
		// text, state), showing dialogs, new toasts, notifications, the last scripts per web view, and
		// what newly went to other apps or the clipboard.
		public static string ScreenText(int scriptsPerWebView = 5)
		{
			var sb = new StringBuilder();
			var a = TopActivity;
			if (a == null) sb.AppendLine("(no activity)");
			else
			{
				sb.AppendLine("== " + a.GetType().Name + (a.ActionBar != null && a.ActionBar.IsShowing ? " \"" + a.Title + "\"" + (a.ActionBar.DisplayHomeAsUp ? " [Up]" : "") : ""));
				ShowExpandedActionView(a);
				var menu = OptionsMenuOf(a);
				var items = Enumerable.Range(0, menu.Size()).Select(menu.GetItem).Where(i => i.IsVisible).Select(i => (i.TitleFormatted?.ToString() ?? "") + "#" + (IdName(i.ItemId) ?? i.ItemId.ToString())).ToList();
				if (items.Count > 0) sb.AppendLine("menu: " + string.Join(", ", items));
				Describe(a.Window.DecorView, sb, 1, scriptsPerWebView);
			}
			foreach (var d in Dialogs)
			{
				sb.AppendLine("== dialog" + (d.Title != null ? " \"" + d.Title + "\"" : "") + (d is AlertDialog ? " (alert)" : ""));
				Describe(d.Window.Content, sb, 1, scriptsPerWebView);
			}
			if (ContextMenu != null)
				sb.AppendLine("context menu: " + string.Join(", ", Enumerable.Range(0, ContextMenu.Size()).Select(ContextMenu.GetItem).Select(i => i.TitleFormatted + "#" + i.ItemId)));
			lock (Toasts)
			{
				foreach (var t in Toasts.Skip(_toastsShown)) sb.AppendLine("toast: " + t.Text);
				_toastsShown = Toasts.Count;
			}
			lock (Notifications) foreach (var kv in Notifications) sb.AppendLine("notification " + kv.Key + ": " + kv.Value);
			foreach (var r in PendingRequests) sb.AppendLine("waiting: " + r);
			lock (ExternalRequests)
			{
				foreach (var r in ExternalRequests.Skip(_requestsShown).Where(r => r.Kind == RequestKind.Activity && !r.WantsResult)) sb.AppendLine("started in another app: " + r.Target);
				_requestsShown = ExternalRequests.Count;
			}
			if (Clipboard != _clipboardShown) sb.AppendLine("clipboard: " + (_clipboardShown = Clipboard));
			if (KeyboardShown) sb.AppendLine("(keyboard shown)");
			return sb.ToString();
		}

		static void Describe(View v, StringBuilder sb, int depth, int scripts)
		{
			if (v.Visibility == ViewStates.Gone) return;
			var name = IdName(v.Id);
			var plainContainer = v is ViewGroup && !(v is AdapterView) && !(v is WebView) && name == null && v.GetType().Namespace == "Android.Widget";
			if (!plainContainer || v.HasClickHandlers)
			{
				var line = new StringBuilder(new string(' ', depth * 2));
				line.Append(v.GetType().Name);
				if (name != null) line.Append(" #").Append(name);
				if (v is TextView tv)
				{
					line.Append(" \"").Append(tv.Text).Append('"');
					if (tv.Text.Length == 0 && tv.Hint != null) line.Append(" hint=\"").Append(tv.Hint).Append('"');
					if (tv.IsFocused) line.Append(" [focus]");
				}
				if (v is ICheckable c) line.Append(c.Checked ? " [x]" : " [ ]");
				if (v is ImageView iv && iv.Drawable != null) line.Append(' ').Append(iv.Drawable);
				if (!v.Enabled) line.Append(" (disabled)");
				if (v.Visibility == ViewStates.Invisible) line.Append(" (invisible)");
				if (v.HasClickHandlers) line.Append(" (tap)");
				if (v is WebView wv)
				{
					line.Append(" url=").Append(wv.Url);
					sb.AppendLine(line.ToString());
					foreach (var s in wv.Scripts.Skip(Math.Max(0, wv.Scripts.Count - scripts)))
						sb.Append(new string(' ', depth * 2 + 2)).Append("js: ").AppendLine(s.Length > 300 ? s.Substring(0, 300) + "..." : s);
					return;
				}
				sb.AppendLine(line.ToString());
				depth++;
			}
			if (v is AdapterView list) list.LayoutChildrenIfNeeded();
			if (v is ViewGroup g)
			{
				var index = 0;
				foreach (var child in g.Children.ToList())
				{
					if (v is AdapterView av && child.Visibility != ViewStates.Gone)
					{
						var position = av.ShownPositions().ElementAtOrDefault(index);
						sb.Append(new string(' ', depth * 2)).AppendLine("row " + position + (v is AbsListView al && al.IsItemChecked(position) ? " [x]" : "") + ":");
					}
					Describe(child, sb, depth + (v is AdapterView ? 1 : 0), scripts);
					index++;
				}
			}
		}
	}
}
