/*
 * Helpers that take a lambda naming a field or property, such as () => _count. They read the
 * member's name from the expression tree and use it as a key to save or restore the member's value
 * or a view's state. Members are read and written through dynamic calls, which bind to the runtime
 * FieldInfo or PropertyInfo. A lambda whose body is not a member access fails the cast to
 * MemberExpression.
 */
using System;
using System.Linq.Expressions;
using System.Reflection;
using Android.Util;
using Android.Views;
using Android.OS;

namespace Jalvotec.Droid
{
	public static class ReflectionTools
	{
		static ReflectionTools()
		{
			try {
				var prop = (PropertyInfo)(object)string.Empty;
				var val = prop.GetValue(prop);
				Log.Debug("", val.ToString());
				prop.SetValue("", "");
			}
			catch {
			}
		}

		public static string GetMemberName<TValue>(Expression<Func<TValue>> memberAccess){
			return ((MemberExpression)memberAccess.Body).Member.Name;
		}

		/// <summary>
		/// The value is read from screenObject, not from the lambda's captured target, so the
		/// lambda must name a member of that same object.
		/// </summary>
		public static void SaveMember<T>(this object screenObject, Expression<Func<T>> expr, Action<string, T> saveAction)
		{
			var body = ((MemberExpression)expr.Body);
			dynamic member = body.Member;

			string fieldName = member.Name;
			var value = (T)(dynamic)member.GetValue(screenObject);

			saveAction(fieldName, value);
		}

		public static void RestoreMember<T>(this object screenObject, Expression<Func<T>> expr, Func<string, T> restoreFunction)
		{
			var body = ((MemberExpression)expr.Body);
			dynamic member = body.Member;

			string fieldName = member.Name;
			// The key is the member name, as in SaveMember, so a save and a restore that use the
			// same lambda pair up.
			var value = restoreFunction(fieldName);
			member.SetValue(screenObject, value);
		}

		public static void SaveView(this object screenObject, Expression<Func<View>> expr, Bundle b)
		{
			var body = ((MemberExpression)expr.Body);
			dynamic member = body.Member;

			string fieldName = member.Name;
			object view = member.GetValue(screenObject);

			// The view's state methods are protected, so they are called through reflection; a
			// dynamic call fails the access check.
			var save = typeof(View).GetMethod("OnSaveInstanceState", BindingFlags.Instance | BindingFlags.NonPublic);
			b.PutParcelable(fieldName, (IParcelable)save.Invoke(view, null));
		}

		public static void RestoreView(this object screenObject, Expression<Func<View>> expr, Bundle b)
		{
			var body = ((MemberExpression)expr.Body);
			dynamic member = body.Member;

			string fieldName = member.Name;

			// If the key is missing, the bundle returns null, and that null is passed on to the
			// view's restore method.
			IParcelable viewState = b.GetParcelable(fieldName);
			object view = member.GetValue(screenObject);
			var restore = typeof(View).GetMethod("OnRestoreInstanceState", BindingFlags.Instance | BindingFlags.NonPublic);
			restore.Invoke(view, new object[] { viewState });
		}
	}
}
