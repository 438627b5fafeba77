// Stand-in for TextMeshPro's TMP_Text: text with colour, size, style, alignment, wrapping and auto-size, laid out
// plainly (a character is fontSize * 0.5 wide, a line fontSize * 1.2 high, rich-text tags take no room) into
// textInfo, preferred and rendered sizes.
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public abstract partial class TMP_Text : MaskableGraphic
    {
        /// <summary>
        /// Bold and italic take no extra room here, though in TextMeshPro bold text is set wider.
        /// </summary>
        private const float CharWidthFactor = 0.5f;
        private const float LineHeightFactor = 1.2f;

        [SerializeField] [TextArea(5, 10)] protected string m_text = string.Empty;
        [SerializeField] protected float m_fontSize = 36f;
        [SerializeField] protected float m_fontSizeBase = 36f;
        [SerializeField] protected float m_fontSizeMin = 18f;
        [SerializeField] protected float m_fontSizeMax = 72f;
        [SerializeField] protected bool m_enableAutoSizing;
        [SerializeField] protected FontStyles m_fontStyle = FontStyles.Normal;
        [SerializeField] protected TextAlignmentOptions m_textAlignment = TextAlignmentOptions.TopLeft;
        [SerializeField] protected bool m_enableWordWrapping = true;

        [System.NonSerialized] private bool m_LayoutDirty = true;
        [System.NonSerialized] private TMP_TextInfo m_textInfo;

        private partial struct LineRange
        {
            public int start;
            public int count;
            public int widthChars;
        }

        // ------------------------------------------------------------------ properties

        public virtual string text
        {
            get { return m_text; }
            set
            {
                if (m_text == value) return;
                m_text = value;
                MarkChanged();
            }
        }

        /// <summary>The size in use: with auto-size on, the size the last layout chose.</summary>
        public float fontSize
        {
            get { return m_fontSize; }
            set
            {
                if (m_fontSize == value && m_fontSizeBase == value) return;
                m_fontSize = value;
                m_fontSizeBase = value;
                MarkChanged();
            }
        }

        public bool enableAutoSizing
        {
            get { return m_enableAutoSizing; }
            set
            {
                if (m_enableAutoSizing == value) return;
                m_enableAutoSizing = value;
                if (!value) m_fontSize = m_fontSizeBase;
                MarkChanged();
            }
        }

        public FontStyles fontStyle
        {
            get { return m_fontStyle; }
            set { if (m_fontStyle == value) return; m_fontStyle = value; MarkChanged(); }
        }

        public TextAlignmentOptions alignment
        {
            get { return m_textAlignment; }
            set { if (m_textAlignment == value) return; m_textAlignment = value; MarkChanged(); }
        }

        public bool enableWordWrapping
        {
            get { return m_enableWordWrapping; }
            set { if (m_enableWordWrapping == value) return; m_enableWordWrapping = value; MarkChanged(); }
        }

        /// <summary>The characters and lines of the last layout (laid out again first when something changed).</summary>
        public TMP_TextInfo textInfo
        {
            get
            {
                EnsureLayout();
                return m_textInfo;
            }
        }

        /// <summary>Unwrapped width of the longest line.</summary>
        public float preferredWidth
        {
            get { return GetPreferredValues(m_text, float.PositiveInfinity, float.PositiveInfinity).x; }
        }

        /// <summary>Height of the lines wrapped to the rect's width.</summary>
        public float preferredHeight
        {
            get { return GetPreferredValues(m_text, RectWidthOrInfinity(), float.PositiveInfinity).y; }
        }

        public Vector2 GetPreferredValues()
        {
            return new Vector2(preferredWidth, preferredHeight);
        }

        /// <summary>Preferred size of text when wrapped to width (when wrapping is on).</summary>
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            float size = m_enableAutoSizing ? m_fontSizeMax : m_fontSize;
            float wrap = enableWordWrapping && !float.IsInfinity(width) ? width : 0f;
            List<LineRange> lines = BreakLines(ShownGlyphs(text), size, wrap);
            int longest = 0;
            foreach (LineRange l in lines)
                if (l.widthChars > longest) longest = l.widthChars;
            return new Vector2(longest * size * CharWidthFactor, lines.Count * size * LineHeightFactor);
        }

        private float RectWidthOrInfinity()
        {
            RectTransform rt = rectTransform;
            if (rt == null || rt.rect.width <= 0f) return float.PositiveInfinity;
            return rt.rect.width;
        }

        // ------------------------------------------------------------------ layout

        private void MarkChanged()
        {
            m_LayoutDirty = true;
            SetVerticesDirty();
        }

        protected override void OnRectTransformDimensionsChange()
        {
            m_LayoutDirty = true;
            base.OnRectTransformDimensionsChange();
        }

        /// <summary>Lays the text out now and rebuilds its mesh.</summary>
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
            // forceTextReparsing is not read; every layout in this stub parses m_text afresh
            // anyway.
            m_LayoutDirty = true;
            EnsureLayout();
            if (ignoreActiveState || IsActive())
                UpdateGeometry();
        }

        private void EnsureLayout()
        {
            if (!m_LayoutDirty && m_textInfo != null) return;
            m_LayoutDirty = false;
            GenerateLayout();
        }

        /// <summary>The shown characters: tags removed (a &lt;br&gt; gives a line break), case styles applied.</summary>
        private string ShownGlyphs(string source)
        {
            StringBuilder glyphs = new StringBuilder();
            if (string.IsNullOrEmpty(source)) return "";
            // SmallCaps gives full-size capitals here, whereas TextMeshPro draws lowercase letters
            // as smaller capitals.
            bool upper = (m_fontStyle & (FontStyles.UpperCase | FontStyles.SmallCaps)) != 0;
            bool lower = (m_fontStyle & FontStyles.LowerCase) != 0;
            int i = 0;
            while (i < source.Length)
            {
                char c = source[i];
                // Any text from < to the next > is dropped, with br giving a line break;
                // TextMeshPro applies known tags such as color or size and shows unknown ones as
                // text.
                if (c == '<')
                {
                    int close = source.IndexOf('>', i + 1);
                    if (close > i)
                    {
                        string tag = source.Substring(i + 1, close - i - 1).Trim().ToLowerInvariant();
                        if (tag == "br" || tag == "br/") glyphs.Append('\n');
                        i = close + 1;
                        continue;
                    }
                }
                if (c == '\r')
                {
                    if (i + 1 < source.Length && source[i + 1] == '\n') { i++; continue; }
                    c = '\n';
                }
                if (upper) c = char.ToUpperInvariant(c);
                else if (lower) c = char.ToLowerInvariant(c);
                glyphs.Append(c);
                i++;
            }
            return glyphs.ToString();
        }

        /// <summary>Lines at line breaks, and (wrap > 0) where a line would pass wrap: after the last space,
        /// or mid-word when one word is longer than the line. A line break or breaking space stays on its line
        /// but takes no width.</summary>
        private static List<LineRange> BreakLines(string glyphs, float fontSize, float wrap)
        {
            List<LineRange> lines = new List<LineRange>();
            if (glyphs.Length == 0) return lines;
            float cw = fontSize * CharWidthFactor;
            int maxChars = wrap > 0f && cw > 0f ? Mathf.Max(1, Mathf.FloorToInt(wrap / cw + 0.0001f)) : int.MaxValue;
            int ps = 0;
            while (ps <= glyphs.Length)
            {
                int pe = ps;
                while (pe < glyphs.Length && glyphs[pe] != '\n') pe++;
                int pos = ps;
                while (pe - pos > maxChars)
                {
                    int cut = -1;
                    for (int k = pos + maxChars; k > pos; k--)
                        if (glyphs[k] == ' ') { cut = k; break; }
                    if (cut > pos)
                    {
                        lines.Add(new LineRange { start = pos, count = cut - pos + 1, widthChars = cut - pos });
                        pos = cut + 1;
                    }
                    else
                    {
                        lines.Add(new LineRange { start = pos, count = maxChars, widthChars = maxChars });
                        pos += maxChars;
                    }
                }
                bool hasBreak = pe < glyphs.Length;
                lines.Add(new LineRange { start = pos, count = pe - pos + (hasBreak ? 1 : 0), widthChars = pe - pos });
                if (!hasBreak) break;
                ps = pe + 1;
            }
            return lines;
        }

        private bool Fits(string glyphs, float size, float innerW, float innerH)
        {
            List<LineRange> lines = BreakLines(glyphs, size, enableWordWrapping ? innerW : 0f);
            float cw = size * CharWidthFactor;
            foreach (LineRange l in lines)
                if (l.widthChars * cw > innerW + 0.001f) return false;
            return lines.Count * size * LineHeightFactor <= innerH + 0.001f;
        }

        /// <summary>Places every shown character in the rect (local coordinates) by alignment and fills textInfo.</summary>
        private void GenerateLayout()
        {
            if (m_textInfo == null) m_textInfo = new TMP_TextInfo();
            TMP_TextInfo info = m_textInfo;
            RectTransform rt = rectTransform;
            Rect r = rt != null ? rt.rect : new Rect();
            // The whole rect is used for layout, since this stub has no margins, unlike
            // TextMeshPro.
            float innerW = r.width;
            float innerH = r.height;
            string glyphs = ShownGlyphs(m_text);

            float size = m_fontSizeBase;
            if (m_enableAutoSizing)
            {
                size = m_fontSizeMax;
                // The size steps down one point at a time from the maximum, so it ends a whole
                // number of points below it or at the minimum, whereas TextMeshPro also settles on
                // fractional sizes.
                while (size > m_fontSizeMin && !Fits(glyphs, size, innerW, innerH))
                    size = Mathf.Max(m_fontSizeMin, size - 1f);
            }
            m_fontSize = size;

            float cw = size * CharWidthFactor;
            float lh = size * LineHeightFactor;
            bool wrap = enableWordWrapping && innerW > 0f;
            List<LineRange> lines = BreakLines(glyphs, size, wrap ? innerW : 0f);

            float totalH = lines.Count * lh;
            int v = (int)m_textAlignment & 0xFF00;
            int h = (int)m_textAlignment & 0xFF;
            float top;
            // Capline counts as Top and Baseline and Midline as the middle here, while TextMeshPro
            // places those from font and mesh metrics.
            if (v == (int)VerticalAlignmentOptions.Bottom) top = r.yMin + totalH;
            else if (v == (int)VerticalAlignmentOptions.Top || v == (int)VerticalAlignmentOptions.Capline) top = r.yMax;
            else top = r.yMax - (innerH - totalH) * 0.5f;

            info.Clear();
            info.characterInfo = new TMP_CharacterInfo[glyphs.Length];
            info.lineInfo = new TMP_LineInfo[lines.Count];
            info.characterCount = glyphs.Length;
            info.lineCount = lines.Count;

            for (int li = 0; li < lines.Count; li++)
            {
                LineRange line = lines[li];
                float lineW = line.widthChars * cw;
                float x0;
                // Justified and Flush lines are simply left-aligned here, whereas TextMeshPro
                // stretches them to the rect's width.
                if (h == (int)HorizontalAlignmentOptions.Right) x0 = r.xMax - lineW;
                else if (h == (int)HorizontalAlignmentOptions.Center || h == (int)HorizontalAlignmentOptions.Geometry) x0 = r.xMin + (innerW - lineW) * 0.5f;
                else x0 = r.xMin;
                float asc = top - li * lh;
                float desc = asc - lh;

                for (int k = 0; k < line.count; k++)
                {
                    int gi = line.start + k;
                    char g = glyphs[gi];
                    float x = x0 + k * cw;
                    bool isVisible = !char.IsWhiteSpace(g);
                    info.characterInfo[gi] = new TMP_CharacterInfo
                    {
                        character = g,
                        isVisible = isVisible,
                        bottomLeft = new Vector3(x, desc, 0f),
                        topLeft = new Vector3(x, asc, 0f),
                        topRight = new Vector3(x + cw, asc, 0f),
                        bottomRight = new Vector3(x + cw, desc, 0f),
                        origin = x,
                        xAdvance = x + cw
                    };
                }
                info.lineInfo[li] = new TMP_LineInfo
                {
                    firstCharacterIndex = line.start,
                    lastCharacterIndex = line.start + line.count - 1,
                    ascender = asc,
                    descender = desc
                };
            }
        }

        /// <summary>One quad per visible character.</summary>
        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            EnsureLayout();
            Color32 c32 = color;
            for (int i = 0; i < m_textInfo.characterCount; i++)
            {
                TMP_CharacterInfo ci = m_textInfo.characterInfo[i];
                if (!ci.isVisible) continue;
                int start = vh.currentVertCount;
                // Each quad spans UVs 0 to 1 in the component colour, so no font atlas is sampled
                // and colour tags never apply, unlike TextMeshPro.
                vh.AddVert(ci.bottomLeft, c32, new Vector2(0f, 0f));
                vh.AddVert(ci.topLeft, c32, new Vector2(0f, 1f));
                vh.AddVert(ci.topRight, c32, new Vector2(1f, 1f));
                vh.AddVert(ci.bottomRight, c32, new Vector2(1f, 0f));
                vh.AddTriangle(start, start + 1, start + 2);
                vh.AddTriangle(start + 2, start + 3, start);
            }
        }
    }
}
