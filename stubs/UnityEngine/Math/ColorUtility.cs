// Stand-in for Unity's ColorUtility: HTML colour strings ("#RGB", "#RGBA", "#RRGGBB", "#RRGGBBAA", named colours).
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine
{
    public partial class ColorUtility
    {
        private static readonly Dictionary<string, string> NamedColors = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "red", "FF0000" }, { "cyan", "00FFFF" }, { "blue", "0000FF" }, { "darkblue", "0000A0" },
            { "lightblue", "ADD8E6" }, { "purple", "800080" }, { "yellow", "FFFF00" }, { "lime", "00FF00" },
            { "fuchsia", "FF00FF" }, { "white", "FFFFFF" }, { "silver", "C0C0C0" }, { "grey", "808080" },
            { "black", "000000" }, { "orange", "FFA500" }, { "brown", "A52A2A" }, { "maroon", "800000" },
            { "green", "008000" }, { "olive", "808000" }, { "navy", "000080" }, { "teal", "008080" },
            { "aqua", "00FFFF" }, { "magenta", "FF00FF" }
        };

        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = default(Color);
            if (string.IsNullOrEmpty(htmlString)) return false;
            string hex;
            if (htmlString[0] == '#') hex = htmlString.Substring(1);
            else if (!NamedColors.TryGetValue(htmlString, out hex)) return false;

            if (hex.Length == 3 || hex.Length == 4)
            {
                string expanded = "";
                foreach (char c in hex) expanded += new string(c, 2);
                hex = expanded;
            }
            if (hex.Length != 6 && hex.Length != 8) return false;
            foreach (char c in hex)
                if (!Uri.IsHexDigit(c)) return false;

            byte r = byte.Parse(hex.Substring(0, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            byte g = byte.Parse(hex.Substring(2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            byte b = byte.Parse(hex.Substring(4, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            byte a = hex.Length == 8 ? byte.Parse(hex.Substring(6, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture) : (byte)255;
            color = new Color32(r, g, b, a);
            return true;
        }

        private static Color32 ToColor32(Color color) =>
            new Color32((byte)Mathf.Clamp(Mathf.RoundToInt(color.r * 255), 0, 255), (byte)Mathf.Clamp(Mathf.RoundToInt(color.g * 255), 0, 255),
                (byte)Mathf.Clamp(Mathf.RoundToInt(color.b * 255), 0, 255), (byte)Mathf.Clamp(Mathf.RoundToInt(color.a * 255), 0, 255));

        public static string ToHtmlStringRGB(Color color)
        {
            Color32 c = ToColor32(color);
            return string.Format(CultureInfo.InvariantCulture, "{0:X2}{1:X2}{2:X2}", c.r, c.g, c.b);
        }

        public static string ToHtmlStringRGBA(Color color)
        {
            Color32 c = ToColor32(color);
            return string.Format(CultureInfo.InvariantCulture, "{0:X2}{1:X2}{2:X2}{3:X2}", c.r, c.g, c.b, c.a);
        }
    }
}
