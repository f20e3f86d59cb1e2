using System.Globalization;
using UnityEngine;

namespace VeldeNia.Common
{
    public static class ColorExtensions
    {
        /// <summary>
        /// The same colour with alpha a.
        /// </summary>
        public static Color SetA(this Color c, float a)
        {
            return new Color(c.r, c.g, c.b, a);
        }

        /// <summary>
        /// "rrggbb" in lower-case hex, as rich text's color tag takes it after '#'; alpha is left
        /// out.
        /// </summary>
        public static string ColorToHex(this Color32 c)
        {
            return c.r.ToString("x2") + c.g.ToString("x2") + c.b.ToString("x2");
        }

        /// <summary>
        /// Reads "rrggbb" or "rrggbbaa", with or without a leading '#'; null for anything else.
        /// </summary>
        public static Color? HexToColor(this string hex)
        {
            if (hex == null)
                return null;
            if (hex.StartsWith("#"))
                hex = hex.Substring(1);
            if (hex.Length != 6 && hex.Length != 8)
                return null;
            uint value;
            if (!uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value))
                return null;
            if (hex.Length == 6)
                value = (value << 8) | 0xffu;
            return new Color32((byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value);
        }
    }
}
