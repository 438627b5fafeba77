// Stand-in helper (no Unity counterpart): the plain text measure the UI Text and TextMeshPro stand-ins share.
// A character is fontSize * 0.5 wide, a line fontSize * 1.2 high; rich-text tags <...> take no room.
using System.Collections.Generic;
using System.Text;

namespace UnityEngine.UI
{
    internal static partial class TextMeasure
    {
        public const float CharWidthFactor = 0.5f;
        public const float LineHeightFactor = 1.2f;

        /// <summary>The text without rich-text tags; "&lt;br&gt;" becomes a line break.</summary>
        public static string StripTags(string text)
        {
            if (string.IsNullOrEmpty(text) || text.IndexOf('<') < 0) return text ?? "";
            StringBuilder sb = new StringBuilder(text.Length);
            int i = 0;
            while (i < text.Length)
            {
                char c = text[i];
                if (c == '<')
                {
                    int close = text.IndexOf('>', i + 1);
                    if (close > i)
                    {
                        string tag = text.Substring(i + 1, close - i - 1).Trim().ToLowerInvariant();
                        if (tag == "br" || tag == "br/") sb.Append('\n');
                        i = close + 1;
                        continue;
                    }
                }
                sb.Append(c);
                i++;
            }
            return sb.ToString();
        }

        /// <summary>Splits the shown text into lines: at line breaks, and where wrapWidth (> 0) would be
        /// exceeded, at the last space (or mid-word when a word is longer than the line).</summary>
        public static List<string> Lines(string shown, float fontSize, float wrapWidth)
        {
            List<string> lines = new List<string>();
            if (string.IsNullOrEmpty(shown)) return lines;
            string[] paragraphs = shown.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            float cw = fontSize * CharWidthFactor;
            int maxChars = wrapWidth > 0f && cw > 0f ? Mathf.Max(1, Mathf.FloorToInt(wrapWidth / cw + 0.0001f)) : int.MaxValue;
            foreach (string p in paragraphs)
            {
                string rest = p;
                while (rest.Length > maxChars)
                {
                    int cut = rest.LastIndexOf(' ', maxChars);
                    if (cut <= 0)
                    {
                        lines.Add(rest.Substring(0, maxChars));
                        rest = rest.Substring(maxChars);
                    }
                    else
                    {
                        lines.Add(rest.Substring(0, cut));
                        rest = rest.Substring(cut + 1);
                    }
                }
                lines.Add(rest);
            }
            return lines;
        }

        public static int LongestLine(List<string> lines)
        {
            int longest = 0;
            foreach (string l in lines)
                if (l.Length > longest) longest = l.Length;
            return longest;
        }

        /// <summary>Width of the longest line and height of all lines, for the shown (tag-free) text.</summary>
        public static Vector2 Size(string shown, float fontSize, float wrapWidth)
        {
            List<string> lines = Lines(shown, fontSize, wrapWidth);
            return new Vector2(LongestLine(lines) * fontSize * CharWidthFactor, lines.Count * fontSize * LineHeightFactor);
        }
    }
}
