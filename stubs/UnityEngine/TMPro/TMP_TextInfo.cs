// Stand-in for TextMeshPro's TMP_TextInfo, TMP_CharacterInfo and TMP_LineInfo: the laid-out characters and lines.
namespace TMPro
{
    public partial struct TMP_CharacterInfo
    {
        public char character;
        /// <summary>Index of the character in the source text (rich-text tags skipped).</summary>
        public int index;
        public int stringLength;
        public int lineNumber;
        public int pageNumber;
        public float pointSize;
        public bool isVisible;
        public UnityEngine.Vector3 bottomLeft;
        public UnityEngine.Vector3 topLeft;
        public UnityEngine.Vector3 topRight;
        public UnityEngine.Vector3 bottomRight;
        public float origin;
        public float xAdvance;
        public float ascender;
        public float baseLine;
        public float descender;
        public UnityEngine.Color32 color;
        public FontStyles style;
    }

    public partial struct TMP_LineInfo
    {
        public int characterCount;
        public int visibleCharacterCount;
        public int spaceCount;
        public int firstCharacterIndex;
        public int firstVisibleCharacterIndex;
        public int lastCharacterIndex;
        public int lastVisibleCharacterIndex;
        public float length;
        public float lineHeight;
        public float ascender;
        public float baseline;
        public float descender;
        public float width;
    }

    public partial class TMP_TextInfo
    {
        public TMP_Text textComponent;
        public int characterCount;
        public int spriteCount;
        public int spaceCount;
        public int wordCount;
        public int linkCount;
        public int lineCount;
        public int pageCount;
        public TMP_CharacterInfo[] characterInfo = new TMP_CharacterInfo[0];
        public TMP_LineInfo[] lineInfo = new TMP_LineInfo[0];

        public TMP_TextInfo() { }

        public TMP_TextInfo(TMP_Text textComponent)
        {
            this.textComponent = textComponent;
        }

        public void Clear()
        {
            characterCount = 0;
            spaceCount = 0;
            wordCount = 0;
            linkCount = 0;
            lineCount = 0;
            pageCount = 0;
            spriteCount = 0;
            characterInfo = new TMP_CharacterInfo[0];
            lineInfo = new TMP_LineInfo[0];
        }
    }
}
