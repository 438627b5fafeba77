/*
 * Serializable settings records for drain work. DrainConfig gives one style's sewer type,
 * placement, colour, millimetre sizes, scale and routing modes and a connection node position.
 * LineConfig holds line type, thickness, colour, pipe count, direction and arrow settings.
 * RunPreset names a style with its category and sewer type and attaches a LineConfig.
 */
using UnityEngine;

namespace DrainPlan
{
    [System.Serializable]
    public class DrainConfig
    {
        public SewerType sewerType;
        public PlacementType placementType;
        public DrainStyle drainStyle;

        public Color styleColor;
        public Vector2 styleSizeMM;
        public Vector2 DisplaySizemm;

        public ScaleMode scaleMode;
        public ChamberRoutingMode routingMode;

        [Header("Connection Node")]
        public Vector2 nodeLocalPosition = Vector2.zero;
        public bool useCustomNodePosition;
    }

    [System.Serializable]
    public class LineConfig
    {
        public LineType lineType;
        public float lineThickness;
        public Color lineColor;
        public int numberOfPipes;
        public Direction direction;
        public ArrowType arrowType;
        public int arrowCount;
        public float arrowSize;
    }

    [System.Serializable]
    public class RunPreset
    {
        public string presetName;
        [Space(5)] public SewerType sewerType;
        [Space(5)] public PlacementType category;
        public DrainStyle selectedStyle;

        public LineConfig lineConfig;

        /// <summary>
        /// The constructor does not set these, so a preset keeps a clear colour and a zero chamber
        /// size until they are assigned.
        /// </summary>
        public Color chamberColor = Color.clear;
        public Vector2 chamberSizeMM = Vector2.zero;

        public RunPreset(string name, PlacementType type, DrainStyle style, SewerType sewer, LineConfig lineCfg)
        {
            presetName = name;
            category = type;
            selectedStyle = style;
            sewerType = sewer;
            lineConfig = lineCfg;
        }
    }
}
