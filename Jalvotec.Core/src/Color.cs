using System.Globalization;

namespace Jalvotec.Core
{
    public struct Color
    {
        public readonly byte Red;
        public readonly byte Green;
        public readonly byte Blue;

        public Color(int r, int g, int b)
        {
            Red = (byte)r;
            Green = (byte)g;
            Blue = (byte)b;
        }

        /// <summary>
        /// Reads six hex digits with no leading '#', e.g. "303030".
        /// </summary>
        public static Color FromHex(string hex)
        {
            var rgb = int.Parse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            return new Color(rgb >> 16 & 0xff, rgb >> 8 & 0xff, rgb & 0xff);
        }
    }

    public static class ColorsAndStyles
    {
        /// <summary>
        /// The colours other accounts' names are drawn in, picked by the profile's color_i_ index.
        /// </summary>
        public static readonly string[] Palette =
        {
            "d0463b", "e67e22", "c29d0b", "27ae60", "16a085", "2980b9", "8e44ad", "c0392b"
        };
    }
}
