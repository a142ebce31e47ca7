// Plain stand-in for the Android framework (Mono.Android): Android.Runtime and the Java.* types the
// app uses (Java.Lang, Java.IO, Java.Net, Java.Interop), so the app compiles and runs on machines
// without Android. There is no Java VM: every object is a plain .NET object.
using System;
using System.IO;
using System.Threading;

namespace Android.Runtime
{
	// An object that on Android wraps a Java object; here only the handle shape remains.
	public interface IJavaObject : IDisposable
	{
		IntPtr Handle { get; }
	}

	public enum JniHandleOwnership
	{
		DoNotTransfer = 0,
		TransferLocalRef = 1,
		TransferGlobalRef = 2,
	}
}

namespace Java.Interop
{
	public static class JavaObjectExtensions
	{
		// No Java side exists, so a cast is a plain .NET cast.
		public static T JavaCast<T>(this Android.Runtime.IJavaObject instance) where T : class, Android.Runtime.IJavaObject
		{
			return (T)(object)instance;
		}
	}
}

namespace Java.Lang
{
	using Android.Runtime;

	public class Object : IJavaObject
	{
		static long _nextHandle;
		readonly IntPtr _handle = new IntPtr(Interlocked.Increment(ref _nextHandle));

		public Object() { }
		/// <summary>
		/// The handle and ownership arguments are ignored in this stub, which gives the object a
		/// new counter value as its Handle; Mono.Android wraps the given JNI reference instead.
		/// </summary>
		public Object(IntPtr handle, JniHandleOwnership transfer) { }

		// A unique number per object, standing for the JNI handle.
		public IntPtr Handle => _handle;

		public Class Class => new Class(GetType());

		public bool IsDisposed { get; private set; }

		public void Dispose()
		{
			Dispose(true);
			IsDisposed = true;
		}

		protected virtual void Dispose(bool disposing) { }

		public static implicit operator Object(string value) => value == null ? null : new String(value);
		public static explicit operator string(Object value) => value?.ToString();
	}

	public sealed class Class : Object
	{
		readonly Type _type;
		internal Class(Type type) { _type = type; }

		// Java-style name: the namespace in lower case, then the type name.
		public string Name => (_type.Namespace ?? "").ToLowerInvariant() + "." + _type.Name;
		public string SimpleName => _type.Name;
		public override string ToString() => "class " + Name;
	}

	public interface ICharSequence : IJavaObject
	{
		int Length();
		char CharAt(int index);
	}

	public sealed class String : Object, ICharSequence
	{
		readonly string _value;
		public String(string value) { _value = value ?? ""; }
		public int Length() => _value.Length;
		public char CharAt(int index) => _value[index];
		public override string ToString() => _value;
		public override bool Equals(object obj) => obj is String s && s._value == _value;
		public override int GetHashCode() => _value.GetHashCode();
	}

	public sealed class Long : Object
	{
		readonly long _value;
		public Long(long value) { _value = value; }
		public long LongValue() => _value;
		public override string ToString() => _value.ToString();
	}

	// Java's throwable; a .NET exception here, so catch clauses work.
	public class Throwable : System.Exception, IJavaObject
	{
		public Throwable() { }
		public Throwable(string message) : base(message) { }
		public Throwable(string message, System.Exception inner) : base(message, inner) { }
		public IntPtr Handle => IntPtr.Zero;
		public void Dispose() { }
	}

	public class Exception : Throwable
	{
		public Exception() { }
		public Exception(string message) : base(message) { }
		public Exception(string message, System.Exception inner) : base(message, inner) { }
	}
}

namespace Java.IO
{
	public class IOException : Java.Lang.Exception
	{
		public IOException() { }
		public IOException(string message) : base(message) { }
	}

	public class FileNotFoundException : IOException
	{
		public FileNotFoundException() { }
		public FileNotFoundException(string message) : base(message) { }
	}

	// A path on the local disk.
	public class File : Java.Lang.Object
	{
		readonly string _path;

		public File(string path) { _path = path ?? ""; }
		public File(File parent, string child) : this(System.IO.Path.Combine(parent.Path, child)) { }
		public File(string parent, string child) : this(System.IO.Path.Combine(parent, child)) { }

		public string Path => _path;
		public string AbsolutePath => System.IO.Path.GetFullPath(_path);
		public string Name => System.IO.Path.GetFileName(_path.TrimEnd('/', '\\'));
		public string Parent => System.IO.Path.GetDirectoryName(AbsolutePath.TrimEnd('/', '\\'));
		public bool IsDirectory => Directory.Exists(_path);
		public bool IsFile => System.IO.File.Exists(_path);

		public bool Exists() => System.IO.File.Exists(_path) || Directory.Exists(_path);
		public long Length() => System.IO.File.Exists(_path) ? new FileInfo(_path).Length : 0;

		public bool Mkdirs()
		{
			if (Directory.Exists(_path)) return false;
			Directory.CreateDirectory(_path);
			return true;
		}

		public bool Delete()
		{
			if (System.IO.File.Exists(_path)) { System.IO.File.Delete(_path); return true; }
			if (Directory.Exists(_path) && Directory.GetFileSystemEntries(_path).Length == 0) { Directory.Delete(_path); return true; }
			return false;
		}

		/// <summary>
		/// There is no check on the prefix, and a missing directory is created here, unlike Java,
		/// which throws IllegalArgumentException for a prefix under three characters and
		/// IOException when the file can't be made.
		/// </summary>
		public static File CreateTempFile(string prefix, string suffix, File directory)
		{
			var dir = directory?.AbsolutePath ?? System.IO.Path.GetTempPath();
			Directory.CreateDirectory(dir);
			var random = new Random();
			while (true)
			{
				var path = System.IO.Path.Combine(dir, prefix + random.Next(100000000, 999999999) + (suffix ?? ".tmp"));
				if (System.IO.File.Exists(path)) continue;
				using (System.IO.File.Create(path)) { }
				return new File(path);
			}
		}

		public override string ToString() => _path;
	}
}

namespace Java.Net
{
	public sealed class URI : Java.Lang.Object
	{
		readonly string _text;
		readonly System.Uri _uri;

		public URI(string str)
		{
			_text = str;
			// Text that is not a valid absolute URI is not rejected in this stub; every part then
			// reads null (Port -1), unlike Java, which throws URISyntaxException for bad syntax.
			System.Uri.TryCreate(str, UriKind.Absolute, out _uri);
		}

		public static URI Create(string str) => new URI(str);

		public string Scheme => _uri?.Scheme;
		public string Host => _uri?.Host;
		public int Port => _uri == null || _uri.IsDefaultPort ? -1 : _uri.Port;
		public string Path => _uri?.AbsolutePath;
		public string Query => _uri == null || _uri.Query.Length == 0 ? null : _uri.Query.Substring(1);
		public override string ToString() => _text;
	}
}
