/*
 * Joins formatted char sequences with a separator through TextUtils.ConcatFormatted, which keeps
 * their spans. An empty input returns a shared empty Java string instead. The string overload
 * wraps the separator in a Java String before joining.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jalvotec.Core;
using Java.Lang;
using Android.Text;
using Graphics = Android.Graphics;
using Android.Text.Method;
using Android.Text.Style;
using Android.Text.Util;
using String = Java.Lang.String;
using CharSequence = Java.Lang.ICharSequence;

namespace Jalvotec.Droid
{
	public static class TextUtilsExtended
	{
		static readonly String EmptyJavaString = new String(string.Empty);

		public static CharSequence Join(IEnumerable<CharSequence> items, CharSequence separator)
		{
			var itemArray = items.InterleaveConst(separator).ToArray ();
			if (itemArray.Length == 0)
				return EmptyJavaString;
			return TextUtils.ConcatFormatted (itemArray);
		}

		public static CharSequence Join(IEnumerable<CharSequence> items, string separator) {
			var separatorItem = new String(separator);
			return Join(items, separatorItem);
		}
	}
}
