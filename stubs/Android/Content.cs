// Plain stand-in for the Android framework (Mono.Android): Android.Content and Android.Content.PM,
// so the app compiles and runs on machines without Android. Whatever Android would do for the app
// (start an activity, a service, a broadcast) goes through AndroidHost, which also keeps what other
// apps would have received.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.App;
using Android.Content.PM;
using Android.Content.Res;
using Android.Database;
using Android.OS;
using Android.Runtime;

namespace Android.Content
{
	public abstract class Context : Java.Lang.Object
	{
		public const string ClipboardService = "clipboard";
		public const string InputMethodService = "input_method";
		public const string NotificationService = "notification";
		public const string LayoutInflaterService = "layout_inflater";
		public const string WindowService = "window";

		protected Context() { }
		protected Context(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

		public virtual Context ApplicationContext => Application.Context;
		public virtual Resources Resources => AndroidHost.Resources;
		public virtual AssetManager Assets => AndroidHost.Assets;
		public virtual ContentResolver ContentResolver => AndroidHost.ContentResolver;
		public virtual PackageManager PackageManager => AndroidHost.PackageManager;
		public virtual string PackageName => AndroidHost.PackageName;

		public string GetString(int resId) => Resources.GetString(resId);
		public Java.Lang.ICharSequence GetText(int resId) => Resources.GetText(resId);

		/// <summary>
		/// The mode argument is ignored here, and every name maps to the host's preferences for
		/// that name.
		/// </summary>
		public virtual ISharedPreferences GetSharedPreferences(string name, FileCreationMode mode) => AndroidHost.GetPreferences(name);

		public virtual Java.Lang.Object GetSystemService(string name) => AndroidHost.GetSystemService(this, name);

		public virtual void StartActivity(Intent intent) => AndroidHost.StartActivity(this, intent, -1, null);
		public void StartActivity(Type type) => StartActivity(new Intent(this, type));
		public virtual ComponentName StartService(Intent intent) => AndroidHost.StartService(this, intent);
		public virtual void SendBroadcast(Intent intent) => AndroidHost.SendBroadcast(this, intent);
		/// <summary>
		/// This stub always returns null after registering. Android returns the first sticky
		/// broadcast that matches the filter, or null when there is none.
		/// </summary>
		public virtual Intent RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter) { AndroidHost.RegisterReceiver(receiver, filter); return null; }
		public virtual void UnregisterReceiver(BroadcastReceiver receiver) => AndroidHost.UnregisterReceiver(receiver);
	}

	/// <summary>
	/// Android's ContextWrapper passes every Context call on to the base context. Here nothing is
	/// overridden, so calls still go to AndroidHost whatever base context is attached.
	/// </summary>
	public class ContextWrapper : Context
	{
		Context _base;
		public ContextWrapper(Context @base) { _base = @base; }
		protected ContextWrapper(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }
		public Context BaseContext => _base;
		protected void AttachBaseContext(Context @base) { _base = @base; }
	}

	public sealed class ComponentName : Java.Lang.Object
	{
		internal readonly Type Type;
		public ComponentName(Context context, Type type) { Type = type; ClassName = type.FullName; PackageName = AndroidHost.PackageName; }
		public ComponentName(string package, string className) { PackageName = package; ClassName = className; }
		public string PackageName { get; }
		public string ClassName { get; }
		public override string ToString() => "ComponentInfo{" + PackageName + "/" + ClassName + "}";
	}

	[Flags]
	public enum ActivityFlags
	{
		None = 0,
		ClearTask = 0x00008000,
		NoAnimation = 0x00010000,
		ReorderToFront = 0x00020000,
		ClearTop = 0x04000000,
		NewTask = 0x10000000,
		SingleTop = 0x20000000,
		NoHistory = 0x40000000,
	}

	public class Intent : Java.Lang.Object, IParcelable
	{
		public const string ActionMain = "android.intent.action.MAIN";
		public const string ActionView = "android.intent.action.VIEW";
		public const string ActionSend = "android.intent.action.SEND";
		public const string ActionGetContent = "android.intent.action.GET_CONTENT";
		public const string ActionChooser = "android.intent.action.CHOOSER";
		public const string CategoryOpenable = "android.intent.category.OPENABLE";
		public const string CategoryLauncher = "android.intent.category.LAUNCHER";
		public const string CategoryDefault = "android.intent.category.DEFAULT";
		public const string ExtraText = "android.intent.extra.TEXT";
		public const string ExtraIntent = "android.intent.extra.INTENT";
		public const string ExtraTitle = "android.intent.extra.TITLE";
		public const string ExtraStream = "android.intent.extra.STREAM";

		Bundle _extras;
		readonly List<string> _categories = new List<string>();

		public Intent() { }
		public Intent(string action) { Action = action; }
		public Intent(string action, Android.Net.Uri uri) { Action = action; Data = uri; }
		public Intent(Context packageContext, Type type) { Component = new ComponentName(packageContext, type); }
		public Intent(Intent other)
		{
			Action = other.Action; Data = other.Data; Type = other.Type; Component = other.Component; Flags = other.Flags;
			Package = other.Package; _categories.AddRange(other._categories); if (other._extras != null) _extras = new Bundle(other._extras);
		}

		public string Action { get; set; }
		public Android.Net.Uri Data { get; set; }
		public string Type { get; set; }
		public string Package { get; private set; }
		public ComponentName Component { get; set; }
		public ActivityFlags Flags { get; set; }
		public ICollection<string> Categories => _categories;
		public Bundle Extras => _extras;
		internal Type ComponentType => Component?.Type;

		Bundle E => _extras ?? (_extras = new Bundle());

		public Intent SetAction(string action) { Action = action; return this; }
		public Intent SetData(Android.Net.Uri data) { Data = data; return this; }
		public Intent SetType(string type) { Type = type; return this; }
		public Intent SetDataAndType(Android.Net.Uri data, string type) { Data = data; Type = type; return this; }
		public Intent SetPackage(string packageName) { Package = packageName; return this; }
		public Intent SetClass(Context packageContext, Type type) { Component = new ComponentName(packageContext, type); return this; }
		public Intent SetComponent(ComponentName component) { Component = component; return this; }
		public Intent SetFlags(ActivityFlags flags) { Flags = flags; return this; }
		public Intent AddFlags(ActivityFlags flags) { Flags |= flags; return this; }
		/// <summary>
		/// Categories are kept in a list, so adding the same category twice stores it twice.
		/// Android keeps them in a set, where a repeat has no effect.
		/// </summary>
		public Intent AddCategory(string category) { _categories.Add(category); return this; }
		public bool HasCategory(string category) => _categories.Contains(category);

		public Intent PutExtra(string name, bool value) { E.PutBoolean(name, value); return this; }
		public Intent PutExtra(string name, int value) { E.PutInt(name, value); return this; }
		public Intent PutExtra(string name, long value) { E.PutLong(name, value); return this; }
		public Intent PutExtra(string name, string value) { E.PutString(name, value); return this; }
		public Intent PutExtra(string name, string[] value) { E.PutStringArray(name, value); return this; }
		public Intent PutExtra(string name, IParcelable value) { E.PutParcelable(name, value); return this; }
		public Intent PutExtras(Bundle extras) { if (extras != null) foreach (var k in extras.KeySet()) E.Put(k, extras.Get(k)); return this; }
		public Intent PutStringArrayListExtra(string name, IList<string> value) { E.PutStringArrayList(name, value); return this; }

		public bool HasExtra(string name) => _extras != null && _extras.ContainsKey(name);
		public string GetStringExtra(string name) => _extras?.GetString(name);
		public bool GetBooleanExtra(string name, bool defaultValue) => _extras == null ? defaultValue : _extras.GetBoolean(name, defaultValue);
		public int GetIntExtra(string name, int defaultValue) => _extras == null ? defaultValue : _extras.GetInt(name, defaultValue);
		public long GetLongExtra(string name, long defaultValue) => _extras == null ? defaultValue : _extras.GetLong(name, defaultValue);
		public string[] GetStringArrayExtra(string name) => _extras?.GetStringArray(name);
		public IList<string> GetStringArrayListExtra(string name) => _extras?.GetStringArrayList(name);
		public IParcelable GetParcelableExtra(string name) => _extras?.GetParcelable(name);

		public static Intent CreateChooser(Intent target, string title)
		{
			var chooser = new Intent(ActionChooser);
			chooser.PutExtra(ExtraIntent, target);
			chooser.PutExtra(ExtraTitle, title);
			return chooser;
		}

		public override string ToString()
		{
			var parts = new List<string>();
			if (Action != null) parts.Add("act=" + Action);
			if (_categories.Count > 0) parts.Add("cat=[" + string.Join(",", _categories) + "]");
			if (Data != null) parts.Add("dat=" + Data);
			if (Type != null) parts.Add("typ=" + Type);
			if (Flags != 0) parts.Add("flg=" + Flags);
			if (Package != null) parts.Add("pkg=" + Package);
			if (Component != null) parts.Add("cmp=" + Component.ClassName);
			if (_extras != null && _extras.Size() > 0) parts.Add("extras=" + _extras);
			return "Intent { " + string.Join(" ", parts) + " }";
		}
	}

	public class IntentFilter : Java.Lang.Object
	{
		readonly List<string> _actions = new List<string>();
		public IntentFilter() { }
		public IntentFilter(string action) { _actions.Add(action); }
		public void AddAction(string action) => _actions.Add(action);
		public bool HasAction(string action) => _actions.Contains(action);
	}

	public abstract class BroadcastReceiver : Java.Lang.Object
	{
		protected BroadcastReceiver() { }
		public abstract void OnReceive(Context context, Intent intent);
	}

	[AttributeUsage(AttributeTargets.Class)]
	public sealed class BroadcastReceiverAttribute : Attribute
	{
		public bool Enabled { get; set; }
		public bool Exported { get; set; }
		public string Label { get; set; }
		public string Name { get; set; }
		public string Permission { get; set; }
	}

	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public sealed class IntentFilterAttribute : Attribute
	{
		public IntentFilterAttribute(string[] actions) { Actions = actions; }
		public string[] Actions { get; }
		public string[] Categories { get; set; }
		public string DataScheme { get; set; }
		public int Priority { get; set; }
	}

	public enum FileCreationMode { Private = 0, WorldReadable = 1, WorldWriteable = 2, MultiProcess = 4, Append = 0x8000 }

	public interface IDialogInterface : IJavaObject
	{
		void Cancel();
		void Dismiss();
	}

	public enum DialogButtonType { Positive = -1, Negative = -2, Neutral = -3 }

	public class DialogClickEventArgs : EventArgs
	{
		public DialogClickEventArgs(int which) { Which = which; }
		public int Which { get; }
	}

	// The clipboard; its text is AndroidHost.Clipboard.
	public class ClipboardManager : Java.Lang.Object
	{
		internal ClipboardManager() { }
		public string Text { get => AndroidHost.Clipboard; set => AndroidHost.Clipboard = value; }
		public bool HasText => !string.IsNullOrEmpty(AndroidHost.Clipboard);
	}

	// Content URIs stand for local files the host named (AndroidHost.AddContentFile).
	public class ContentResolver : Java.Lang.Object
	{
		internal ContentResolver() { }

		static string PathOf(Android.Net.Uri uri)
		{
			var path = AndroidHost.ResolveUriToFile(uri);
			if (path == null || !File.Exists(path)) throw new Java.IO.FileNotFoundException("No content provider: " + uri);
			return path;
		}

		public Stream OpenInputStream(Android.Net.Uri uri) => File.OpenRead(PathOf(uri));

		public ParcelFileDescriptor OpenFileDescriptor(Android.Net.Uri uri, string mode) => new ParcelFileDescriptor(PathOf(uri));

		// Gives one row with the file's _display_name, mime_type, _size and _data columns.
		public ICursor Query(Android.Net.Uri uri, string[] projection, string selection, string[] selectionArgs, string sortOrder)
		{
			// The projection, selection, selectionArgs and sortOrder arguments are ignored here.
			// Android hands them to the content provider, which may return other columns or rows.
			var path = PathOf(uri);
			var name = Path.GetFileName(path);
			var mime = Android.Webkit.MimeTypeMap.Singleton.GetMimeTypeFromExtension(Path.GetExtension(name).TrimStart('.')) ?? "application/octet-stream";
			var cursor = new MatrixCursor(new[] { "_display_name", "mime_type", "_size", "_data" });
			cursor.AddRow(new object[] { name, mime, new FileInfo(path).Length, uri.Scheme == "file" ? path : null });
			return cursor;
		}

		public string GetType(Android.Net.Uri uri)
		{
			var path = AndroidHost.ResolveUriToFile(uri);
			return path == null ? null : Android.Webkit.MimeTypeMap.Singleton.GetMimeTypeFromExtension(Path.GetExtension(path).TrimStart('.'));
		}

		/// <summary>
		/// This stub has an empty body, so observers are never told. Android notifies the observers
		/// registered for the URI.
		/// </summary>
		public void NotifyChange(Android.Net.Uri uri, ContentObserver observer) { }
	}

	public interface ISharedPreferences : IJavaObject
	{
		IDictionary<string, object> All { get; }
		bool Contains(string key);
		ISharedPreferencesEditor Edit();
		bool GetBoolean(string key, bool defValue);
		float GetFloat(string key, float defValue);
		int GetInt(string key, int defValue);
		long GetLong(string key, long defValue);
		string GetString(string key, string defValue);
	}

	public interface ISharedPreferencesEditor : IJavaObject
	{
		ISharedPreferencesEditor PutBoolean(string key, bool value);
		ISharedPreferencesEditor PutFloat(string key, float value);
		ISharedPreferencesEditor PutInt(string key, int value);
		ISharedPreferencesEditor PutLong(string key, long value);
		ISharedPreferencesEditor PutString(string key, string value);
		ISharedPreferencesEditor Remove(string key);
		ISharedPreferencesEditor Clear();
		bool Commit();
		void Apply();
	}

	// One named preferences file: a map in memory, kept in a file too when the host names a folder.
	internal sealed class SharedPreferences : Java.Lang.Object, ISharedPreferences
	{
		internal readonly Dictionary<string, object> Map = new Dictionary<string, object>();
		readonly string _file;

		internal SharedPreferences(string file)
		{
			_file = file;
			if (_file == null || !System.IO.File.Exists(_file)) return;
			foreach (var kv in System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string[]>>(System.IO.File.ReadAllText(_file)))
				Map[kv.Key] = Convert.ChangeType(kv.Value[1], Type.GetType(kv.Value[0]), System.Globalization.CultureInfo.InvariantCulture);
		}

		void Save()
		{
			if (_file == null) return;
			System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(_file));
			System.IO.File.WriteAllText(_file, System.Text.Json.JsonSerializer.Serialize(Map.ToDictionary(kv => kv.Key,
				kv => new[] { kv.Value.GetType().FullName, Convert.ToString(kv.Value, System.Globalization.CultureInfo.InvariantCulture) })));
		}

		public IDictionary<string, object> All { get { lock (Map) return new Dictionary<string, object>(Map); } }
		public bool Contains(string key) { lock (Map) return Map.ContainsKey(key); }
		public ISharedPreferencesEditor Edit() => new Editor(this);
		/// <summary>
		/// A value stored under another type gives the default here. Android's preferences throw a
		/// ClassCastException in that case.
		/// </summary>
		T Get<T>(string key, T def) { lock (Map) return Map.TryGetValue(key, out var v) && v is T t ? t : def; }
		public bool GetBoolean(string key, bool defValue) => Get(key, defValue);
		public float GetFloat(string key, float defValue) => Get(key, defValue);
		public int GetInt(string key, int defValue) => Get(key, defValue);
		public long GetLong(string key, long defValue) => Get(key, defValue);
		public string GetString(string key, string defValue) => Get(key, defValue);

		sealed class Editor : Java.Lang.Object, ISharedPreferencesEditor
		{
			readonly SharedPreferences _owner;
			readonly Dictionary<string, object> _changes = new Dictionary<string, object>();
			readonly HashSet<string> _removed = new HashSet<string>();
			bool _clear;
			public Editor(SharedPreferences owner) { _owner = owner; }

			ISharedPreferencesEditor Put(string key, object value) { _changes[key] = value; _removed.Remove(key); return this; }
			public ISharedPreferencesEditor PutBoolean(string key, bool value) => Put(key, value);
			public ISharedPreferencesEditor PutFloat(string key, float value) => Put(key, value);
			public ISharedPreferencesEditor PutInt(string key, int value) => Put(key, value);
			public ISharedPreferencesEditor PutLong(string key, long value) => Put(key, value);
			public ISharedPreferencesEditor PutString(string key, string value) => value == null ? Remove(key) : Put(key, value);
			public ISharedPreferencesEditor Remove(string key) { _removed.Add(key); _changes.Remove(key); return this; }
			public ISharedPreferencesEditor Clear() { _clear = true; return this; }

			public bool Commit()
			{
				lock (_owner.Map)
				{
					if (_clear) _owner.Map.Clear();
					foreach (var k in _removed) _owner.Map.Remove(k);
					foreach (var kv in _changes) _owner.Map[kv.Key] = kv.Value;
					_owner.Save();
				}
				// Here this is true unless Save throws. Android returns false when the write to
				// storage fails.
				return true;
			}

			/// <summary>
			/// Apply writes the file synchronously here. Android updates memory at once and writes
			/// to disk in the background.
			/// </summary>
			public void Apply() => Commit();
		}
	}
}

namespace Android.Content.PM
{
	public enum LaunchMode { Multiple = 0, SingleTop = 1, SingleTask = 2, SingleInstance = 3 }

	public enum ScreenOrientation { Unspecified = -1, Landscape = 0, Portrait = 1, User = 2, Behind = 3, Sensor = 4, Nosensor = 5 }

	[Flags]
	public enum PackageInfoFlags { Activities = 1, MatchDefaultOnly = 0x10000 }

	public class ResolveInfo : Java.Lang.Object
	{
		internal ResolveInfo(string name) { Name = name; }
		internal string Name { get; }
		public override string ToString() => "ResolveInfo{" + Name + "}";
	}

	public class PackageManager : Java.Lang.Object
	{
		internal PackageManager() { }

		// In-app activities by component; other intents by AndroidHost.CanHandleExternally.
		public IList<ResolveInfo> QueryIntentActivities(Intent intent, PackageInfoFlags flags)
		{
			var list = new List<ResolveInfo>();
			// The flags are ignored here. A component intent always matches, without any check
			// that the class is a declared activity, while Android resolves intents against the
			// filters of installed apps.
			if (intent.ComponentType != null) list.Add(new ResolveInfo(intent.ComponentType.FullName));
			else if (AndroidHost.CanHandleExternally(intent)) list.Add(new ResolveInfo("external:" + intent.Action));
			return list;
		}
	}
}
