/*
 * Runs a delegate under the monitor lock of a given object, plus Is/As type-test helpers. The
 * Action overload wraps its action in a Func returning Unit.Default, so both overloads end in
 * RunInLockImp, which locks obj and returns the delegate's result.
 */
using System;
using System.Diagnostics;
using System.Reactive;
using System.Runtime.CompilerServices;

namespace Jalvotec.Core
{
	public static class ObjectExtensions
	{
		public static void RunInLockAndMeasure (this object obj, Action action, [CallerMemberName] string callerName = "", [CallerFilePath] string callerFilePath = "", bool mute = false)
		{
			obj.RunInLockAndMeasure (() => {
				action();
				return Unit.Default;
			}, callerName, callerFilePath, mute);
		}

		public static T RunInLockAndMeasure<T>(this object obj, Func<T> func, [CallerMemberName] string callerName = "", [CallerFilePath] string callerFilePath = "", bool mute = false)
		{
			return obj.RunInLockImp(func);
		}

		static T RunInLockAndMeasureImp<T> (this object obj, Func<T> func, [CallerMemberName] string callerName = "", [CallerFilePath] string callerFilePath = "")
		{
			// Keeps only the text after the last '/'; with no slash LastIndexOf gives -1 and
			// Substring(0) keeps the whole path.
			int lastSlashIndex = callerFilePath.LastIndexOf ('/');
			callerFilePath = callerFilePath.Substring (lastSlashIndex + 1);

			var watch = new Stopwatch();
			watch.Start();

			long lockWaitMilliseconds, lockHeldMilliseconds;
			T ret;

			lock (obj) {
				// The wait for the lock is read first; after Restart, the watch times how long func holds it.
				lockWaitMilliseconds = watch.ElapsedMilliseconds;
				watch.Restart();
				ret = func ();
			}
			lockHeldMilliseconds = watch.ElapsedMilliseconds;
			watch.Stop();

			return ret;
		}

		public static bool Is<T>(this object @this) where T : class
		{
			return @this is T;
		}

		public static T As<T>(this object @this) where T : class
		{
			return @this as T;
		}
		#region Private Methods

		static T RunInLockImp<T> (this object obj, Func<T> func)
		{
			lock (obj) {
				return func ();
			}
		}

		#endregion Private Methods
	}
}
