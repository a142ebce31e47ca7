/*
 * Color extensions: WithAlpha returns a copy with a new alpha byte, and ToAndroidColor builds an
 * Android color from a core color's red, green and blue.
 */
using System;
using Android.Graphics;

namespace Jalvotec.Droid
{
    public static class Colors
	{
	    public static Color WithAlpha(this Color c, Byte alpha)
		{
			Color clr = c;
			clr.A = alpha;
			return clr;
		}

        public static Android.Graphics.Color ToAndroidColor(this Core.Color color)
        {
            return new Android.Graphics.Color(color.Red, color.Green, color.Blue);
        }
    }
}
