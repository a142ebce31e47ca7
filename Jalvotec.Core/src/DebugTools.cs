using System;
using System.Diagnostics;

namespace Jalvotec.Core
{
	public static class DebugTools
	{
		/// <summary>
		/// Runs action synchronously; the elapsed time is not reported anywhere.
		/// </summary>
		public static void Measure(Action action,string description)
		{
			var watch = new Stopwatch();

			watch.Start();

			action(); // <-- The method which you want to measure

			watch.Stop();
		}
	}
}
