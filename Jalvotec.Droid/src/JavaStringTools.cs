/*
 * Wraps .NET strings as Java.Lang.String for APIs that take Java char sequences, and offers one
 * shared empty instance.
 */
using Java.Lang;

namespace Jalvotec.Droid
{
	public static class JavaStringTools
	{
		public static readonly Java.Lang.String EmptyString = new Java.Lang.String(string.Empty);
		public static Java.Lang.String ToJavaString(this string s)
		{
			return new Java.Lang.String(s);
		}
	}
}
