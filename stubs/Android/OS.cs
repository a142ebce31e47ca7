// Plain stand-in for the Android framework (Mono.Android): Android.OS, Android.Util, Android.Net,
// Android.Database, Android.Provider, Android.Preferences and Android.Media, so the app compiles and
// runs on machines without Android. The UI thread's queue is Looper.MainLooper; the host runs it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Android.App;
using Android.Content;
using Android.Runtime;

namespace Android.OS
{
	public interface IParcelable : IJavaObject { }

	public interface IBinder : IJavaObject { }

	public enum BuildVersionCodes
	{
		IceCreamSandwich = 14, IceCreamSandwichMr1 = 15, JellyBean = 16, JellyBeanMr1 = 17, JellyBeanMr2 = 18,
		Kitkat = 19, KitkatWatch = 20, Lollipop = 21, LollipopMr1 = 22, M = 23,
	}

	public static class Build
	{
		public static class VERSION
		{
			// Kitkat by default (not JellyBean, whose menu work-around needs a real action bar).
			public static BuildVersionCodes SdkInt { get; set; } = BuildVersionCodes.Kitkat;
			/// <summary>
			/// Fixed at 4.4 even when SdkInt is changed; on a device it reports the installed
			/// release.
			/// </summary>
			public static string Release => "4.4";
		}
	}

	public static class Environment
	{
		// A folder on the local disk standing for the SD card (AndroidHost.ExternalStorageRoot).
		public static Java.IO.File ExternalStorageDirectory
		{
			get
			{
				Directory.CreateDirectory(AndroidHost.ExternalStorageRoot);
				return new Java.IO.File(AndroidHost.ExternalStorageRoot);
			}
		}
	}

	// A map of values, for extras, arguments and saved state.
	public sealed class Bundle : Java.Lang.Object, IParcelable
	{
		readonly Dictionary<string, object> _map = new Dictionary<string, object>();

		public Bundle() { }
		public Bundle(Bundle other) { if (other != null) foreach (var kv in other._map) _map[kv.Key] = kv.Value; }

		internal object Get(string key) => key != null && _map.TryGetValue(key, out var v) ? v : null;
		internal void Put(string key, object value) => _map[key] = value;

		public ICollection<string> KeySet() => _map.Keys.ToList();
		public bool ContainsKey(string key) => _map.ContainsKey(key);
		public void Remove(string key) => _map.Remove(key);
		public int Size() => _map.Count;
		public bool IsEmpty => _map.Count == 0;

		public void PutBoolean(string key, bool value) => Put(key, value);
		public void PutInt(string key, int value) => Put(key, value);
		public void PutLong(string key, long value) => Put(key, value);
		public void PutString(string key, string value) => Put(key, value);
		public void PutStringArray(string key, string[] value) => Put(key, value);
		public void PutStringArrayList(string key, IList<string> value) => Put(key, value?.ToList());
		public void PutParcelable(string key, IParcelable value) => Put(key, value);
		public void PutBundle(string key, Bundle value) => Put(key, value);

		public bool GetBoolean(string key) => GetBoolean(key, false);
		public bool GetBoolean(string key, bool defaultValue) => Get(key) is bool b ? b : defaultValue;
		public int GetInt(string key) => GetInt(key, 0);
		public int GetInt(string key, int defaultValue) => Get(key) is int i ? i : defaultValue;
		public long GetLong(string key) => GetLong(key, 0);
		public long GetLong(string key, long defaultValue) => Get(key) is long l ? l : defaultValue;
		public string GetString(string key) => Get(key) as string;
		public string GetString(string key, string defaultValue) => Get(key) as string ?? defaultValue;
		public string[] GetStringArray(string key) => Get(key) as string[];
		public IList<string> GetStringArrayList(string key) => Get(key) as IList<string>;
		public IParcelable GetParcelable(string key) => Get(key) as IParcelable;
		public Bundle GetBundle(string key) => Get(key) as Bundle;

		public override string ToString() => "Bundle[" + string.Join(", ", _map.Select(kv => kv.Key + "=" + kv.Value)) + "]";
	}

	public sealed class ParcelFileDescriptor : Java.Lang.Object
	{
		readonly string _path;
		internal ParcelFileDescriptor(string path) { _path = path; }
		public long StatSize => File.Exists(_path) ? new FileInfo(_path).Length : -1;
		/// <summary>
		/// No file is opened in this stub, so Close does nothing; Android's closes the underlying
		/// descriptor.
		/// </summary>
		public void Close() { }
	}

	// The message queue of the one UI thread. Posts from any thread land here; the host runs them
	// on its own thread with AndroidHost.RunPending.
	public sealed class Looper : Java.Lang.Object
	{
		internal sealed class Message
		{
			public long Due;
			public long Seq;
			public Action Action;
			public Handler Owner;
			public object Token;
		}

		static readonly Looper _main = new Looper();
		readonly object _lock = new object();
		readonly List<Message> _queue = new List<Message>();
		long _seq;
		internal Thread Thread;

		public static Looper MainLooper => _main;

		// The main looper on the UI thread (or before the host named one), else null.
		public static Looper MyLooper() => _main.Thread == null || _main.Thread == Thread.CurrentThread ? _main : null;

		/// <summary>
		/// Empty in this stub, and MyLooper still gives null off the UI thread once the host has
		/// named it; Android's Prepare gives the calling thread its own looper and throws if it
		/// already has one.
		/// </summary>
		public static void Prepare() { }

		internal object Lock => _lock;

		internal void Enqueue(Handler owner, Action action, long delayMillis, object token)
		{
			lock (_lock)
			{
				_queue.Add(new Message { Due = AndroidHost.NowMillis + Math.Max(0, delayMillis), Seq = _seq++, Action = action, Owner = owner, Token = token });
				Monitor.PulseAll(_lock);
			}
		}

		internal void Remove(Handler owner, Action action)
		{
			lock (_lock) _queue.RemoveAll(m => m.Owner == owner && (action == null || m.Action == action));
		}

		internal void RemoveToken(object token)
		{
			lock (_lock) _queue.RemoveAll(m => m.Token == token);
		}

		internal void Clear() => _queue.Clear();

		// Takes the earliest message due by now, or null.
		internal Message TakeDue()
		{
			lock (_lock)
			{
				var now = AndroidHost.NowMillis;
				Message best = null;
				foreach (var m in _queue)
					if (m.Due <= now && (best == null || m.Due < best.Due || (m.Due == best.Due && m.Seq < best.Seq))) best = m;
				if (best != null) _queue.Remove(best);
				return best;
			}
		}

		internal long? NextDue()
		{
			lock (_lock) return _queue.Count == 0 ? (long?)null : _queue.Min(m => m.Due);
		}

		internal int Count { get { lock (_lock) return _queue.Count; } }
	}

	public class Handler : Java.Lang.Object
	{
		readonly Looper _looper;

		public Handler() : this(Looper.MyLooper() ?? Looper.MainLooper) { }
		public Handler(Looper looper) { _looper = looper ?? Looper.MainLooper; }

		public Looper Looper => _looper;

		public bool Post(Action action) => PostDelayed(action, 0);

		public bool PostDelayed(Action action, long delayMillis)
		{
			_looper.Enqueue(this, action, delayMillis, null);
			return true;
		}

		public void RemoveCallbacks(Action action) => _looper.Remove(this, action);
		/// <summary>
		/// The token is ignored, so every message of this handler is removed, whereas Android
		/// removes only those whose token matches unless the token is null.
		/// </summary>
		public void RemoveCallbacksAndMessages(Java.Lang.Object token) => _looper.Remove(this, null);
	}
}

namespace Android.Util
{
	using Android.OS;

	public interface IAttributeSet : IJavaObject
	{
		int AttributeCount { get; }
		string GetAttributeName(int index);
		string GetAttributeValue(int index);
		string GetAttributeValue(string namespaceUri, string name);
	}

	public enum ComplexUnitType { Px = 0, Dip = 1, Sp = 2, Pt = 3, In = 4, Mm = 5 }

	public static class TypedValue
	{
		public static float ApplyDimension(ComplexUnitType unit, float value, DisplayMetrics metrics)
		{
			switch (unit)
			{
				case ComplexUnitType.Dip: return value * metrics.Density;
				case ComplexUnitType.Sp: return value * metrics.ScaledDensity;
				case ComplexUnitType.Pt: return value * metrics.Xdpi / 72f;
				case ComplexUnitType.In: return value * metrics.Xdpi;
				case ComplexUnitType.Mm: return value * metrics.Xdpi / 25.4f;
				default: return value;
			}
		}
	}

	public class DisplayMetrics : Java.Lang.Object
	{
		/// <summary>
		/// Fixed sample values in this stub; Android's new DisplayMetrics starts with zeros until
		/// the system fills it.
		/// </summary>
		public float Density = 2f;
		public float ScaledDensity = 2f;
		public int WidthPixels = 1080;
		public int HeightPixels = 1920;
		public float Xdpi = 320f;
		public float Ydpi = 320f;
	}

	// Writes to the host's log (AndroidHost.Log), which the Device can show or ignore.
	public static class Log
	{
		public static int Debug(string tag, string msg) => AndroidHost.WriteLog("D", tag, msg);
		public static int Info(string tag, string msg) => AndroidHost.WriteLog("I", tag, msg);
		public static int Warn(string tag, string msg) => AndroidHost.WriteLog("W", tag, msg);
		public static int Error(string tag, string msg) => AndroidHost.WriteLog("E", tag, msg);
		public static int Verbose(string tag, string msg) => AndroidHost.WriteLog("V", tag, msg);
	}

	public class SparseBooleanArray : Java.Lang.Object
	{
		readonly SortedDictionary<int, bool> _map = new SortedDictionary<int, bool>();

		public bool Get(int key) => Get(key, false);
		public bool Get(int key, bool valueIfKeyNotFound) => _map.TryGetValue(key, out var v) ? v : valueIfKeyNotFound;
		public void Put(int key, bool value) => _map[key] = value;
		public void Delete(int key) => _map.Remove(key);
		public void Clear() => _map.Clear();
		public int Size() => _map.Count;
		public int KeyAt(int index) => _map.Keys.ElementAt(index);
		public bool ValueAt(int index) => _map.Values.ElementAt(index);
	}
}

namespace Android.Net
{
	using Android.OS;

	public abstract class Uri : Java.Lang.Object, IParcelable
	{
		sealed class StringUri : Uri
		{
			readonly string _text;
			public StringUri(string text) { _text = text; }
			public override string ToString() => _text;
		}

		public static Uri Parse(string uriString) => new StringUri(uriString);
		public static Uri FromFile(Java.IO.File file) => new StringUri("file://" + file.AbsolutePath);

		System.Uri Parsed => System.Uri.TryCreate(ToString(), UriKind.Absolute, out var u) ? u : null;

		public string Scheme { get { var s = ToString(); var i = s.IndexOf(':'); return i > 0 ? s.Substring(0, i) : null; } }
		public string Host => Parsed?.Host;
		public string Path => Parsed == null ? null : System.Uri.UnescapeDataString(Parsed.AbsolutePath);
		public string LastPathSegment => Path?.TrimEnd('/').Split('/').LastOrDefault();
		/// <summary>
		/// There is no check for opaque URIs or a null key, which Android's Uri rejects with
		/// UnsupportedOperationException and NullPointerException.
		/// </summary>
		public string GetQueryParameter(string key)
		{
			var q = Parsed?.Query;
			if (string.IsNullOrEmpty(q)) return null;
			foreach (var part in q.TrimStart('?').Split('&'))
			{
				var kv = part.Split(new[] { '=' }, 2);
				if (System.Uri.UnescapeDataString(kv[0]) == key) return kv.Length > 1 ? System.Uri.UnescapeDataString(kv[1].Replace('+', ' ')) : "";
			}
			return null;
		}

		public override bool Equals(object obj) => obj is Uri u && u.ToString() == ToString();
		public override int GetHashCode() => ToString().GetHashCode();
	}
}

namespace Android.Database
{
	public abstract class DataSetObserver : Java.Lang.Object
	{
		protected DataSetObserver() { }
		public virtual void OnChanged() { }
		public virtual void OnInvalidated() { }
	}

	public class DataSetObservable : Java.Lang.Object
	{
		readonly List<DataSetObserver> _observers = new List<DataSetObserver>();
		/// <summary>
		/// A duplicate register is skipped and unregistering an unknown observer does nothing here;
		/// Android throws IllegalArgumentException and IllegalStateException for those, and for a
		/// null observer.
		/// </summary>
		public void RegisterObserver(DataSetObserver observer) { if (!_observers.Contains(observer)) _observers.Add(observer); }
		public void UnregisterObserver(DataSetObserver observer) => _observers.Remove(observer);
		public void UnregisterAll() => _observers.Clear();
		public void NotifyChanged() { foreach (var o in _observers.ToList()) o.OnChanged(); }
		public void NotifyInvalidated() { foreach (var o in _observers.ToList()) o.OnInvalidated(); }
	}

	public class ContentObserver : Java.Lang.Object
	{
		/// <summary>
		/// The handler is ignored and nothing in this stub calls OnChange; on Android, changes
		/// arrive through that handler.
		/// </summary>
		public ContentObserver(Android.OS.Handler handler) { }
		public virtual void OnChange(bool selfChange) { }
	}

	public interface ICursor : IJavaObject
	{
		int Count { get; }
		int ColumnCount { get; }
		bool MoveToFirst();
		bool MoveToNext();
		string GetColumnName(int columnIndex);
		int GetColumnIndex(string columnName);
		string GetString(int columnIndex);
		void Close();
	}

	// A cursor over rows held in memory.
	public class MatrixCursor : Java.Lang.Object, ICursor
	{
		readonly string[] _columns;
		readonly List<object[]> _rows = new List<object[]>();
		int _pos = -1;

		public MatrixCursor(string[] columnNames) { _columns = columnNames; }
		/// <summary>
		/// There is no length check here; Android's AddRow throws IllegalArgumentException when the
		/// row's value count differs from the column count.
		/// </summary>
		public void AddRow(object[] columnValues) => _rows.Add(columnValues);

		public int Count => _rows.Count;
		public int ColumnCount => _columns.Length;
		public bool MoveToFirst() { _pos = 0; return _rows.Count > 0; }
		public bool MoveToNext() { _pos++; return _pos < _rows.Count; }
		public string GetColumnName(int columnIndex) => _columns[columnIndex];
		public int GetColumnIndex(string columnName) => Array.IndexOf(_columns, columnName);
		public string GetString(int columnIndex) => _rows[_pos][columnIndex]?.ToString();
		public void Close() { }
	}
}

namespace Android.Provider
{
	public static class MediaStore
	{
		public const string ActionImageCapture = "android.media.action.IMAGE_CAPTURE";
		public const string ExtraOutput = "output";
	}

	public static class Settings
	{
		public static class Secure
		{
			public const string AndroidId = "android_id";

			// Reads AndroidHost.SecureSettings (android_id is set by default).
			public static string GetString(ContentResolver resolver, string name)
				=> AndroidHost.SecureSettings.TryGetValue(name, out var v) ? v : null;
		}
	}
}

namespace Android.Preferences
{
	public static class PreferenceManager
	{
		public static ISharedPreferences GetDefaultSharedPreferences(Context context)
			=> AndroidHost.GetPreferences(AndroidHost.PackageName + "_preferences");
	}
}

namespace Android.Media
{
	public enum Stream { VoiceCall = 0, System = 1, Ring = 2, Music = 3, Alarm = 4, Notification = 5 }
}
