// Stand-in for TextMeshPro's TMP_TextUtilities: finding the character or caret index under a screen position,
// from the text's laid-out characters (textInfo).
using UnityEngine;

namespace TMPro
{
    public enum CaretPosition { None, Left, Right }

    public static partial class TMP_TextUtilities
    {
        private static bool ScreenToLocal(TMP_Text text, Vector3 position, Camera camera, out Vector3 local)
        {
            local = Vector3.zero;
            RectTransform rt = text.rectTransform;
            if (rt == null) return false;
            Vector2 lp;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(rt, position, camera, out lp)) return false;
            local = lp;
            return true;
        }

        /// <summary>The line whose band holds y, else the nearest line.</summary>
        private static int NearestLine(TMP_TextInfo info, float y)
        {
            int best = 0;
            float bestDist = float.MaxValue;
            for (int i = 0; i < info.lineCount; i++)
            {
                TMP_LineInfo line = info.lineInfo[i];
                if (y <= line.ascender && y >= line.descender) return i;
                float d = Mathf.Min(Mathf.Abs(y - line.ascender), Mathf.Abs(y - line.descender));
                if (d < bestDist)
                {
                    bestDist = d;
                    best = i;
                }
            }
            return best;
        }

        /// <summary>The caret (insertion) index nearest the position: before a character when left of its middle,
        /// after it otherwise.</summary>
        public static int GetCursorIndexFromPosition(TMP_Text textComponent, Vector3 position, Camera camera)
        {
            CaretPosition side;
            int index = GetCursorIndexFromPosition(textComponent, position, camera, out side);
            return side == CaretPosition.Right ? index + 1 : index;
        }

        public static int GetCursorIndexFromPosition(TMP_Text textComponent, Vector3 position, Camera camera, out CaretPosition cursor)
        {
            cursor = CaretPosition.Left;
            if (textComponent == null) return 0;
            TMP_TextInfo info = textComponent.textInfo;
            if (info.characterCount == 0 || info.lineCount == 0) return 0;
            Vector3 local;
            if (!ScreenToLocal(textComponent, position, camera, out local)) return 0;

            TMP_LineInfo line = info.lineInfo[NearestLine(info, local.y)];
            int first = line.firstCharacterIndex;
            int last = line.lastCharacterIndex;
            // A line break at the end of a line is not a place to put the caret after.
            if (last > first && info.characterInfo[last].character == '\n') last--;
            else if (last == first && info.characterInfo[last].character == '\n') return first;

            for (int i = first; i <= last; i++)
            {
                TMP_CharacterInfo ci = info.characterInfo[i];
                float mid = (ci.origin + ci.xAdvance) * 0.5f;
                if (local.x < mid)
                {
                    cursor = CaretPosition.Left;
                    return i;
                }
            }
            cursor = CaretPosition.Right;
            return last;
        }
    }
}
