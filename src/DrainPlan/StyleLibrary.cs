/*
 * ScriptableObject asset holding a list of DrainConfig entries, looked up by DrainStyle through a
 * dictionary built from that list. OnEnable builds the map, and GetStyle also builds it when it is
 * missing or empty, then returns the matching entry or null. UpdateStyle edits that entry in
 * place.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DrainPlan
{
    [CreateAssetMenu(fileName = "StyleLibrary", menuName = "DrainPlan/Style Library")]
    public class StyleLibrary : ScriptableObject
    {
        [Header("All available styles")]
        public List<DrainConfig> styles = new List<DrainConfig>();

        private Dictionary<DrainStyle, DrainConfig> _map;

        private void OnEnable()
        {
            BuildDictionary();
        }

        private void BuildDictionary()
        {
            _map = new Dictionary<DrainStyle, DrainConfig>();
            foreach (var style in styles)
            {
                if (style == null) continue;

                // The first entry for a style wins; later duplicates are logged and skipped.
                if (_map.ContainsKey(style.drainStyle))
                {
                    Debug.LogWarning($"[StyleLibrary] Duplicate style found: {style.drainStyle}. " +
                                     $"Existing mode={_map[style.drainStyle].routingMode}, duplicate mode={style.routingMode}");
                    continue;
                }

                _map[style.drainStyle] = style;
            }
        }

        public DrainConfig GetStyle(DrainStyle style)
        {
            // A non-empty map is not rebuilt, so entries added to styles after it was built are
            // not found.
            if (_map == null || _map.Count == 0) BuildDictionary();
            if (!_map.TryGetValue(style, out DrainConfig config)) return null;
            return config;
        }

        public void UpdateStyle(DrainStyle style, SewerType sewer, Color color, Vector2 size)
        {
            var config = GetStyle(style);
            if (config != null)
            {
                config.sewerType = sewer;
                config.styleColor = color;
                config.styleSizeMM = size;
            }
        }
    }
}
