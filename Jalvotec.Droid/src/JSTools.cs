/*
 * Formats a bool as a JavaScript literal, true or false, for use in scripts.
 */
using Android.Webkit;

namespace Jalvotec.Droid
{
	public static class JSTools
	{
        public static string ToJavaScriptString(this bool value)
        {
            return value ? "true" : "false";
        }
	}
}
