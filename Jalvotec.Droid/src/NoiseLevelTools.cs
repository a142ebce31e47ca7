/*
 * Maps NoiseLevel values to drawable resource ids and description text for display. A Forum's
 * level goes through its NoiseLevelInfo, with a non-inherited level counted as explicit, into a
 * three-by-two icon table, while dialog icons and descriptions come from switches that throw for
 * unlisted values. NoiseLevelWrapper pairs a level with that explicit flag.
 */
using System;
using Android.Graphics.Drawables;
using Android.Views;
using Android.Widget;
using Jalvotec.Core;
namespace Jalvotec.Droid
{
	public static class NoiseLevelTools
	{
		/// <summary>
		/// Rows follow NoiseLevel minus one; column 0 is inherited, column 1 explicit.
		/// </summary>
		static readonly int[,] NoiseIcons = new int[,] {
			{ Resource.Drawable.n_none, Resource.Drawable.n_none_selected },
			{ Resource.Drawable.n_some, Resource.Drawable.n_some_selected },
			{ Resource.Drawable.n_lots, Resource.Drawable.n_lots_selected }
		};

		public static int GetNoiseIconId (this Forum forum)
		{
			// Inheritance is inverted into explicitness, so an inherited Watch gives row 1, column
			// 0, which is n_some.
			return GetNoiseIconId (forum.NoiseLevelInfo.Value, !forum.NoiseLevelInfo.IsInherited);
		}

		public static int GetNoiseIconId (NoiseLevel n, bool isExplicit)
		{
			// Assumes Ignore, Watch and Follow are 1, 2 and 3; any other value indexes outside the
			// table.
			var noiseIndex = (int)n - 1;
			var explicitIndex = isExplicit ? 1 : 0;

			return NoiseIcons [noiseIndex, explicitIndex];
		}

		public static int GetNoiseIconIdForDialog(this NoiseLevel v)
		{
			// Unlike the table lookup, this covers Auto and always returns the unselected icon for
			// the other levels.
			switch (v)
			{
			// Auto is the "use team setting" choice and gets its own icon.
			case NoiseLevel.Auto:
				return Resource.Drawable.n_lots_sel_drawable;
			case NoiseLevel.Follow:
				return Resource.Drawable.n_lots;
			case NoiseLevel.Ignore:
				return Resource.Drawable.n_none;
			case NoiseLevel.Watch:
				return Resource.Drawable.n_some;
			default:
				throw new NotImplementedException ();
			}
		}

		public static string GetDescription(this NoiseLevel noiseLevel)
		{
			switch(noiseLevel)
			{
			case NoiseLevel.Follow:
				return "see unread counts, get notified";
			case NoiseLevel.Ignore:
				return "no counts and notifications";
			case NoiseLevel.Watch:
				return "see unread counts";
			case NoiseLevel.Auto:
				return "use team setting";
			default:
				throw new NotImplementedException ();
			}
		}
	}

	public class NoiseLevelWrapper
	{
		/// <summary>
		/// The flag defaults to true, so a caller passing only a level gets the explicit form.
		/// </summary>
		public NoiseLevelWrapper(NoiseLevel noiseLevel, bool isExplicit = true)
		{
			IsExplicit = isExplicit;
			NoiseLevel = noiseLevel;
		}
	
		public readonly NoiseLevel NoiseLevel;
		public readonly bool IsExplicit;
	}
}
