/*
 * Lazily yields a menu's items in index order, reading Size on each step, so they can be
 * enumerated with LINQ.
 */
using Android.Views;
using System.Collections.Generic;

namespace Jalvotec.Droid
{
	public static class MenuExtensions
	{
		public static IEnumerable<IMenuItem> GetAllItems(this IMenu menu)
		{
			for (int i = 0; i < menu.Size(); i++)
				yield return menu.GetItem(i);
		}
	}
}
