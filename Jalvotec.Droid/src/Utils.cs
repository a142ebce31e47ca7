using System;
using System.Text.RegularExpressions;
using Android.OS;
using Jalvotec.Core;

namespace Jalvotec.Droid
{
	/// <summary>
	/// Runs actions on the thread of the handler's looper, the UI thread.
	/// </summary>
	public class UIThreadRunner : IThreadRunner
	{
		readonly Handler _handler;

		public UIThreadRunner(Handler handler)
		{
			_handler = handler;
		}

		public void Run(Action a)
		{
			_handler.Post(a);
		}
	}

	public static class Utils
	{
		static readonly Regex EmailPattern = new Regex(@"^[^@\s]+@[^@\s]+\.[^@\s]+$");

		/// <summary>
		/// One "@" with a name before it and a dotted domain after it.
		/// </summary>
		public static bool IsValidEmail(string email)
		{
			return !string.IsNullOrEmpty(email) && EmailPattern.IsMatch(email);
		}

		/// <summary>
		/// At least six characters.
		/// </summary>
		public static bool IsValidPassword(string password)
		{
			return !string.IsNullOrEmpty(password) && password.Length >= 6;
		}
	}

	public static class RegexUtils
	{
		public static readonly Regex Whitespace = new Regex(@"\s+");
	}
}
