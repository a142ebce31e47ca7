/*
 * Adds a fragment to a container only when that container holds none, so repeated calls add no
 * duplicate.
 */
using System;
using Android.App;

namespace Jalvotec.Droid
{
	public static class ActivityExtensions
	{
		public static void AddFragmentOnce(this Activity activity, int containerId, Func<Fragment> f)
		{
			FragmentManager fm = activity.FragmentManager;
			Fragment currentFragment = fm.FindFragmentById(containerId);
			if (currentFragment == null)
			{
				// The factory runs only on this branch, so no fragment is built when the container
				// is already filled.
				fm
					.BeginTransaction()
					.Add(containerId, f())
					.Commit();
			}
		}
	}
}
