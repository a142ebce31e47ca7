using System;
using System.Diagnostics;

namespace Jalvotec.Core
{
	public static class DebugTools
	{
		/// <summary>
		/// Runs a synchronously; the elapsed time is not reported anywhere.
		/// </summary>
		public static void Measure(Action a,string description)
		{
			var watch = new Stopwatch();

			watch.Start();

			a(); // <-- The method which you want to measure

			watch.Stop();
		}
	}
}
