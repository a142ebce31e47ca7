/*
 * Fluent wrappers over Intent.PutExtra and PutStringArrayListExtra. Each one stores a single typed
 * extra and returns the same intent, so several extras can be chained in one expression before the
 * intent is started.
 */
using Android.Content;
using System.Collections.Generic;

namespace Jalvotec.Droid
{
	public static class IntentExtensions
	{
		public static Intent AddStringList(this Intent i, string key, IList<string> value)
		{
			i.PutStringArrayListExtra(key, value);
			return i;
		}

		public static Intent AddStringArray(this Intent i, string key, string []value)
		{
			i.PutExtra(key, value);
			return i;
		}

		public static Intent AddInt(this Intent i, string key, int value)
		{
			i.PutExtra(key, value);
			return i;
		}

		public static Intent AddBoolean(this Intent i, string key, bool value)
		{
			i.PutExtra(key, value);
			return i;
		}

		public static Intent AddString(this Intent i, string key, string value){
			i.PutExtra(key, value);
			return i;
		}

	}
}
