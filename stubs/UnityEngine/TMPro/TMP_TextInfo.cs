// Stand-in for TextMeshPro's TMP_TextInfo, TMP_CharacterInfo and TMP_LineInfo: the laid-out characters and lines.
namespace TMPro
{
    public partial struct TMP_CharacterInfo
    {
        public char character;
        public bool isVisible;
        public UnityEngine.Vector3 bottomLeft;
        public UnityEngine.Vector3 topLeft;
        public UnityEngine.Vector3 topRight;
        public UnityEngine.Vector3 bottomRight;
        public float origin;
        public float xAdvance;
    }

    public partial struct TMP_LineInfo
    {
        public int firstCharacterIndex;
        public int lastCharacterIndex;
        public float ascender;
        public float descender;
    }

    public partial class TMP_TextInfo
    {
        /// <summary>
        /// Holds only characters and lines; TextMeshPro's TMP_TextInfo also carries words, links,
        /// pages and mesh data.
        /// </summary>
        public int characterCount;
        public int lineCount;
        public TMP_CharacterInfo[] characterInfo = new TMP_CharacterInfo[0];
        public TMP_LineInfo[] lineInfo = new TMP_LineInfo[0];

        public void Clear()
        {
            characterCount = 0;
            lineCount = 0;
            characterInfo = new TMP_CharacterInfo[0];
            lineInfo = new TMP_LineInfo[0];
        }
    }
}
