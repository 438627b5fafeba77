/*
 * Defines the plain serializable records that carry a drawing's elements: environment shapes,
 * plots, lines and their dots, labels, text boxes, images, runs and drawing-wide settings. Every
 * class is marked serializable and exposes public fields. Most constructors only copy their
 * arguments into those fields, so the records hold no behaviour of their own. EnvironmentInfo and
 * DrawingInfo group lists of the smaller records, and LineInfo holds its overlays and dot data the
 * same way. A few constructors change values on the way in: they flatten z to zero, fill default
 * port names or stamp a fixed data version. The two Undo classes mirror the image and label
 * records but carry an asset id string in place of the base64 image text.
 */
using System;
using System.Collections.Generic;
using DrainPlan;
using UnityEngine;
using static LegendScript;
using static PointerDetect;

namespace DataModels
{
    /// <summary>
    /// Groups the environment layer into one list per element kind. Squares and circles both use
    /// ShapeInfo, so which list an entry sits in is what separates them here.
    /// </summary>
    [System.Serializable]
    public class EnvironmentInfo
    {
        public List<DimensionInfo> dimensions;
        public List<PlotInfo> plots;
        public List<ShapeInfo> squares;
        public List<ShapeInfo> circles;
        public List<LineShapeInfo> lines;
        public List<SiteBoundaryInfo> siteBoundaries;
        public List<TextBoxInfo> textboxes;
        public List<AssetInfo> assets;
        public List<InsertedImageInfo> insertedImages;

        /// <summary>
        /// Stores each list reference as given, without copying, so the caller's lists and this
        /// record share the same objects, and a null argument leaves that field null.
        /// </summary>
        public EnvironmentInfo(List<DimensionInfo>_dimensions, List<PlotInfo>_plots, List<ShapeInfo> _squares, List<ShapeInfo> _circles, List<LineShapeInfo> _lines, List<SiteBoundaryInfo> _siteBoundaries, List<TextBoxInfo> _TextBoxes, List<AssetInfo> _assets, List<InsertedImageInfo> _insertedImages)
        {
            dimensions = _dimensions;
            plots = _plots;
            squares = _squares;
            circles = _circles;
            lines = _lines;
            siteBoundaries = _siteBoundaries;
            textboxes = _TextBoxes;
            assets = _assets;
            insertedImages = _insertedImages;
        }
    }

    /// <summary>
    /// Describes one placed image whose picture is held inline as base64 text in imageBase64,
    /// alongside its transform, opacity, draw order, lock flag and flip flags.
    /// </summary>
    [System.Serializable]
    public class InsertedImageInfo
    {
        public string code;
        public string imageName;
        public string imageBase64;
        /// <summary>
        /// position and rotation are Vector3 while size is a Vector2, so the image has no depth
        /// size.
        /// </summary>
        public Vector3 position;
        public Vector2 size;
        public Vector3 rotation;
        public float opacity;
        public int sortingOrder;
        public bool locked;
        public bool flipHorizontal;
        public bool flipVertical;

        /// <summary>
        /// Copies every argument straight into the field of the same name; nothing is checked or
        /// converted, so opacity and size keep whatever range the caller used.
        /// </summary>
        public InsertedImageInfo(
            string code,
            string imageName,
            string imageBase64,
            Vector3 position,
            Vector2 size,
            Vector3 rotation,
            float opacity,
            int sortingOrder,
            bool locked,
            bool flipHorizontal,
            bool flipVertical)
        {
            this.code = code;
            this.imageName = imageName;
            this.imageBase64 = imageBase64;
            this.position = position;
            this.size = size;
            this.rotation = rotation;
            this.opacity = opacity;
            this.sortingOrder = sortingOrder;
            this.locked = locked;
            this.flipHorizontal = flipHorizontal;
            this.flipVertical = flipVertical;
        }
    }

    /// <summary>
    /// Has the same fields as InsertedImageInfo except that imageAssetId replaces imageBase64, so
    /// the picture is named by an id string rather than held inline. With no explicit constructor,
    /// it is made with the parameterless one and filled field by field.
    /// </summary>
    [System.Serializable]
    public class InsertedImageUndoInfo
    {
        public string code;
        public string imageName;
        public string imageAssetId;
        public Vector3 position;
        public Vector2 size;
        public Vector3 rotation;
        public float opacity;
        public int sortingOrder;
        public bool locked;
        public bool flipHorizontal;
        public bool flipVertical;
    }

    /// <summary>
    /// Records a placed asset by name, with position, size, rotation, an enclosed flag, a code and
    /// a draw order.
    /// </summary>
    [System.Serializable]
    public class AssetInfo
    {
        public string name;
        public Vector3 pos;
        public Vector3 size;
        public Vector3 rotation;
        public bool enclosed;
        public string code;
        /// <summary>
        /// The only constructor always replaces this initial 1 with its _sortingOrder argument.
        /// </summary>
        public int sortingOrder = 1;
        public AssetInfo(string _name, Vector3 _pos, Vector3 _size, Vector3 _rotation, bool _enclosed, string _code, int _sortingOrder )
        {
            name = _name;
            pos = _pos;
            size = _size;
            rotation = _rotation;
            enclosed = _enclosed;
            code = _code;
            sortingOrder = _sortingOrder;
        }
    }

    /// <summary>
    /// Holds one dimension element: a name, a root Position, a font size, an anchor string and a
    /// code, with its parts listed in Dimdata.
    /// </summary>
    [System.Serializable]
    public class DimensionInfo
    {
        public string name;
        public Vector3 Position;
        /// <summary>
        /// Each PosSizeinfo entry carries its own position, size and rotation alongside the
        /// record's single Position; the list is kept by reference.
        /// </summary>
        public List<PosSizeinfo> Dimdata;

        public float fontsize;
        public string anchorData;

        public string code;

        public DimensionInfo(string _name, Vector3 _position, List<PosSizeinfo> _dimdata, float _fontsize, string _anchorData, string _code)
        {
            name = _name;
            Position = _position;
            Dimdata = _dimdata;
            fontsize = _fontsize;
            anchorData = _anchorData;
            code = _code;
        }
    }

    /// <summary>
    /// One named part of a dimension, holding its text and its own position, size and rotation.
    /// </summary>
    [System.Serializable]
    public class PosSizeinfo
    {
        public string name;
        public string textinput;
        public Vector3 position;
        public Vector3 size;
        public Vector3 rotation;

        public PosSizeinfo(string _name, string _textinput, Vector3 _pos, Vector3 _size, Vector3 _rotation)
        {
            name = _name;
            textinput = _textinput;
            position = _pos;
            size = _size;
            rotation = _rotation;
        }
    }
    /// <summary>
    /// Describes a plot: its placement, ordered points with curve flags, lock and outline flags,
    /// outline and infill colours and opacities, outline type and thickness, draw order and a hatch
    /// flag.
    /// </summary>
    [System.Serializable]
    public class PlotInfo
    {
        public int plotDataVersion;
        public string code;
        public string name;
        public Vector3 PlotPos;
        public Vector3 PlotRotation;
        /// <summary>
        /// Taken by reference from the constructor argument, so the list order is the order the
        /// caller built.
        /// </summary>
        public List<PlotPointInfo> points;
        public bool islocked;
        public bool isOutline;

        /// <summary>
        /// Colours and opacities here are strings, not floats as in LineShapeInfo and TextBoxInfo,
        /// so they must be parsed before any numeric use.
        /// </summary>
        public string OutlineColour;
        public string OutlineOpacity;

        public string InfilColour;
        public string InfilOpacity;
        /// <summary>
        /// An array of strings rather than a single value; the constructor stores the caller's
        /// array reference as is.
        /// </summary>
        public string[] outlineType;
        public float outlineThickness;
        public int sortingOrder;

        public bool hatchEnabled;

        public PlotInfo(
            string _code,
            string _name,
            Vector3 _plotpos,
            Vector3 _PlotRotation,
            List<PlotPointInfo> _points,
            bool _islocked,
            bool _isOutline,
            string _OutlineColour,
            string _outlineOpacity,
            string _InfilColour,
            string _infilOpacity,
            string[] _outlineType,
            float _outlineThickness,
            int _sortingOrder,
            bool _hatchEnabled)
        {
            // A fixed version number not taken from any argument, so every PlotInfo built through
            // this constructor is stamped 1.
            plotDataVersion = 1;
            code = _code;
            name = _name;
            PlotPos = _plotpos;
            PlotRotation = _PlotRotation;
            points = _points;
            islocked = _islocked;
            isOutline = _isOutline;

            OutlineColour = _OutlineColour;
            OutlineOpacity = _outlineOpacity;

            InfilColour = _InfilColour;
            InfilOpacity = _infilOpacity;

            outlineType = _outlineType;
            outlineThickness = _outlineThickness;
            sortingOrder = _sortingOrder;

            hatchEnabled = _hatchEnabled;
        }
    }
    /// <summary>
    /// A plot corner with a curve-point flag; unlike PointInfo, its position keeps the z value
    /// passed in.
    /// </summary>
    [System.Serializable]
    public class PlotPointInfo
    {
        public Vector3 position;
        public bool isCurvePoint;

        public PlotPointInfo(Vector3 _position, bool _isCurvePoint)
        {
            position = _position;
            isCurvePoint = _isCurvePoint;
        }
    }

    /// <summary>
    /// One rectangle-like or round shape with a code, identifier string, draw order, name,
    /// transform, outline flag and outline and infill styling.
    /// </summary>
    [System.Serializable]
    public class ShapeInfo
    {
        public string code;
        public string shapeIdentifier;
        public int sortingOrder;

        public string name;
        public Vector3 position;
        public Vector3 size;
        public Vector3 rotation;

        public bool isoutline;

        public string outlineColour;
        public string outlineOpacity;
        public float outlineWeight;

        public string InfilColour;
        public string InfilOpacity;

        /// <summary>
        /// Copies each argument into its field; outlineWeight is a float while the colour and
        /// opacity values stay strings.
        /// </summary>
        public ShapeInfo(
            string _Code,
            string _shapeIdentifier,
            int _sortingOrder,
            string _name,
            Vector3 _position,
            Vector3 _size,
            Vector3 _rotation,
            bool _isoutline,
            string _outlinecol,
            string _outlineOpacity,
            float _outlineWeight,
            string _infilcol,
            string _infilOpacity)
        {
            code = _Code;
            shapeIdentifier = _shapeIdentifier;
            sortingOrder = _sortingOrder;
            name = _name;
            position = _position;
            size = _size;
            rotation = _rotation;

            isoutline = _isoutline;

            outlineColour = _outlinecol;
            outlineOpacity = _outlineOpacity;
            outlineWeight = _outlineWeight;

            InfilColour = _infilcol;
            InfilOpacity = _infilOpacity;
        }
    }

    /// <summary>
    /// A drawn line shape with looped and spline flags, weight, line type, colour as text with a
    /// float opacity, its points and a draw order.
    /// </summary>
    [System.Serializable]
    public class LineShapeInfo
    {
        public string name;
        public string code;
        public bool islooped;
        public bool isSpline;
        public float weight;
        public string linetype;

        public string hexcol;
        public float opacity;

        /// <summary>
        /// Each PointInfo made through its constructor already has z set to 0.
        /// </summary>
        public List<PointInfo> points;

        public int sortingOrder;

        /// <summary>
        /// The last parameter shares its name with the field, which is why sortingOrder is assigned
        /// through this.
        /// </summary>
        public LineShapeInfo(string _name, string _code, bool _islooped, bool _isspline, float _weight, string _linetype, string _hexcol, float _opacity, List<PointInfo> _points, int sortingOrder)
        {
            name = _name;
            code = _code;
            islooped = _islooped;
            isSpline = _isspline;
            weight = _weight;
            linetype = _linetype;

            hexcol = _hexcol;
            opacity = _opacity;

            points = _points;

            this.sortingOrder = sortingOrder;
        }

    }

    /// <summary>
    /// A site boundary stored as plain Vector3 points, without the curve flags that PointInfo
    /// carries.
    /// </summary>
    [System.Serializable]
    public class SiteBoundaryInfo
    {
        public string name;
        public string code;
        /// <summary>
        /// Plain Vector3 values, so z is kept exactly as passed, unlike PointInfo.
        /// </summary>
        public List<Vector3> points;
        public int sortingOrder;

        public SiteBoundaryInfo(string name, string code, List<Vector3> points, int sortingOrder)
        {
            this.name = name;
            this.code = code;
            this.points = points;
            this.sortingOrder = sortingOrder;
        }
    }


    /// <summary>
    /// One point of a line shape with a curve-point flag.
    /// </summary>
    [System.Serializable]
    public class PointInfo
    {
        public Vector3 position;
        public bool isCurvePoint;

        public PointInfo(Vector3 _position, bool _isCurvePoint)
        {
            // Drops z so every stored point lies in the z = 0 plane; for example (2.5, -1, 7) is
            // kept as (2.5, -1, 0).
            position = new Vector3 (_position.x, _position.y, 0);
            isCurvePoint = _isCurvePoint;
        }
    }

    /// <summary>
    /// A free text box: its text, transform, font flags, highlight colour and opacity, text colour,
    /// alpha and font size.
    /// </summary>
    [System.Serializable]
    public class TextBoxInfo
    {
        public string code;

        public string text;

        public Vector3 position;
        public Vector3 size;
        public Vector3 rotation;

        public bool isbold;
        public bool isitalic;
        public bool isunderline;

        public bool ishighlight;

        public string highlightcol;
        public float highlightopacity;

        public string hexcolour;
        public float textalpha;
        public float fontsize;

        /// <summary>
        /// Takes styling in groups (font flags, then highlight colour and opacity, then text
        /// colour, alpha and font size) and copies each value unchanged.
        /// </summary>
        public TextBoxInfo(string _code,
            string _text,
            Vector3 _position,
            Vector3 _size,
            Vector3 _rotation,

            bool _isbold,
            bool _isitalic,
            bool _isunderline,

            bool _ishighlight,
            string _highlightcol,
            float _highlightOpacity,

            string _hexcolour,
            float _textalpha,
            float _fontsize)
        {
            code = _code;
            text = _text;
            position = _position;
            size = _size;
            rotation = _rotation;

            isbold = _isbold;
            isitalic = _isitalic;
            isunderline = _isunderline;

            ishighlight = _ishighlight;
            highlightcol = _highlightcol;
            highlightopacity = _highlightOpacity;

            hexcolour = _hexcolour;
            textalpha = _textalpha;
            fontsize = _fontsize;
        }
    }

    /// <summary>
    /// Describes a label: its text and styling, two positions (defectpos and textpos), a line code
    /// and label code, target lane and segment fields, an attachment by target code with a local
    /// offset, leader and content box options and an optional inline image.
    /// </summary>
    [System.Serializable]
    public class LabelInfo
    {
        public string text;
        public Vector3 defectpos;
        public Vector3 textpos;

        public bool isbold;
        public bool isitalic;
        public bool isunderline;

        public bool ishighlight;

        public string highlightcol;
        public float highlightopacity;

        public string hexcolour;
        public float textalpha;
        public float fontsize;

        public string lineCode;
        public string labelCode;
        public int targetLaneIndex;
        public int targetSegmentIndex;
        public float targetSegmentT;
        /// <summary>
        /// These styles and modes are plain ints, so the record itself places no limit on which
        /// values they hold.
        /// </summary>
        public int attachmentType;
        public string attachedTargetCode;
        public Vector3 attachedTargetLocalOffset;

        public int anchorStyle;
        public int leaderStyle;
        public int contentConnection;
        public bool leaderVisible;
        public bool contentBoxVisible;
        public string leaderColour;
        public string backgroundColour;
        public string borderColour;
        public int imageSize;
        public bool imageEnabled;
        public string imageBase64;
        /// <summary>
        /// Layout version of the label record; LabelUndoInfo carries the same field but, having no
        /// constructor, gets no value stamped.
        /// </summary>
        public int labelDataVersion;

        /// <summary>
        /// Copies all 31 arguments unchanged, then stamps labelDataVersion as 2, which no argument
        /// can override.
        /// </summary>
        public LabelInfo(string _text,
            Vector3 _defectpos,
            Vector3 _textpos,

            bool _isbold,
            bool _isitalic,
            bool _isunderline,

            bool _ishighlight,
            string _highlightcol,
            float _highlightOpacity,

            string _hexcolour,
            float _textalpha,
            float _fontsize,

            string _linecode,
            string _labelCode,
            int _targetLaneIndex,
            int _targetSegmentIndex,
            float _targetSegmentT,
            int _attachmentType,
            string _attachedTargetCode,
            Vector3 _attachedTargetLocalOffset,
            int _anchorStyle,
            int _leaderStyle,
            int _contentConnection,
            bool _leaderVisible,
            bool _contentBoxVisible,
            string _leaderColour,
            string _backgroundColour,
            string _borderColour,
            int _imageSize,
            bool _imageEnabled,
            string _imageBase64
        )
        {
            text = _text;
            defectpos = _defectpos;
            textpos = _textpos;
            isbold = _isbold;
            isitalic = _isitalic;
            isunderline = _isunderline;
            ishighlight = _ishighlight;
            highlightcol = _highlightcol;
            highlightopacity = _highlightOpacity;
            hexcolour = _hexcolour;
            textalpha = _textalpha;
            fontsize = _fontsize;

            lineCode = _linecode;
            labelCode = _labelCode;
            targetLaneIndex = _targetLaneIndex;
            targetSegmentIndex = _targetSegmentIndex;
            targetSegmentT = _targetSegmentT;
            attachmentType = _attachmentType;
            attachedTargetCode = _attachedTargetCode;
            attachedTargetLocalOffset = _attachedTargetLocalOffset;
            anchorStyle = _anchorStyle;
            leaderStyle = _leaderStyle;
            contentConnection = _contentConnection;
            leaderVisible = _leaderVisible;
            contentBoxVisible = _contentBoxVisible;
            leaderColour = _leaderColour;
            backgroundColour = _backgroundColour;
            borderColour = _borderColour;
            imageSize = _imageSize;
            imageEnabled = _imageEnabled;
            imageBase64 = _imageBase64;
            labelDataVersion = 2;
        }
    }

    /// <summary>
    /// Mirrors LabelInfo field for field except that imageAssetId stands in for imageBase64. It has
    /// only the implicit parameterless constructor, so labelDataVersion stays 0 until assigned.
    /// </summary>
    [System.Serializable]
    public class LabelUndoInfo
    {
        public string text;
        public Vector3 defectpos;
        public Vector3 textpos;

        public bool isbold;
        public bool isitalic;
        public bool isunderline;

        public bool ishighlight;

        public string highlightcol;
        public float highlightopacity;

        public string hexcolour;
        public float textalpha;
        public float fontsize;

        public string lineCode;
        public string labelCode;
        public int targetLaneIndex;
        public int targetSegmentIndex;
        public float targetSegmentT;
        public int attachmentType;
        public string attachedTargetCode;
        public Vector3 attachedTargetLocalOffset;
        public int anchorStyle;
        public int leaderStyle;
        public int contentConnection;
        public bool leaderVisible;
        public bool contentBoxVisible;
        public string leaderColour;
        public string backgroundColour;
        public string borderColour;
        public int imageSize;
        public bool imageEnabled;
        public string imageAssetId;
        public int labelDataVersion;
    }

    /// <summary>
    /// Describes one drawn line: its code and name, position, colour and opacity text, type,
    /// branch, downstream, blind and gully flags, arrow settings, thickness and count, reference
    /// overlays, dot codes and indices, branch ports and dots.
    /// </summary>
    [System.Serializable]
    public class LineInfo
    {
        public string code;

        public string Line_Name;
        public Vector3 lineobjpos;

        public string Color;
        public string opacity;

        public string Type;

        public bool branchedline;
        public bool isDownStream;

        public bool blindline;
        public bool isgullyline;

        public string arrowType;
        public int arrowCount;
        public float arrowSize;

        public float lineThickness;
        public int lineCount;

        public List<RefOverlayInfo> RefOverlays;

        /// <summary>
        /// dotCodes and dotIndices are separate lists; nothing here checks that their lengths
        /// match.
        /// </summary>
        public List<string> dotCodes;
        public List<int> dotIndices;

        /// <summary>
        /// Both ports start as "Center", and the constructor assigns them again with the same
        /// default for null or empty arguments.
        /// </summary>
        public string branchStartPort = "Center";
        public string branchEndPort = "Center";
        /// <summary>
        /// Kept apart from the port strings, which read "Center" both when that was passed and when
        /// nothing was.
        /// </summary>
        public bool hasExplicitBranchStartPort;
        public bool hasExplicitBranchEndPort;

        /// <summary>
        /// Not assigned by the constructor, so it stays null until set directly.
        /// </summary>
        public List<DotInfo> dots;

        public string arrowflip;
        public string linetype;

        /// <summary>
        /// isCreate is a string rather than a bool, like isNew in RefOverlayInfo and the grid flags
        /// in DrawingInfo.
        /// </summary>
        public string isCreate;

        

        /// <summary>
        /// Copies the arguments into fields, with sewerType going to Type. The four branch-port
        /// parameters are optional, so callers may leave them out and get "Center" with both
        /// explicit flags false.
        /// </summary>
        public LineInfo(string _code, 
            string _name, 
            Vector3 _lineobjpos,

            string _color,
            string _opacity,

            string sewerType,

            bool _branchedline,
            bool _isDownStream,
            bool _blindLine,
            bool _gullyLine,

            string _arrowType,
            int _arrowCount,
            float _arrowSize,

            float _lineThickness,
            int _lineCount,

            List<RefOverlayInfo> _refOverlays,

            List<string> _dotCodes,
            List<int> _dotIndices,

            string _arrowflip,
            string _linetype,
            string _iscreate,
            string _branchStartPort = "Center",
            bool _hasExplicitBranchStartPort = false,
            string _branchEndPort = "Center",
            bool _hasExplicitBranchEndPort = false

            )
        {
            code = _code;
            Line_Name = _name;
            lineobjpos = _lineobjpos;
            Color = _color;
            opacity = _opacity;
            Type = sewerType;
            branchedline = _branchedline;
            isDownStream = _isDownStream;
            blindline = _blindLine;
            isgullyline = _gullyLine;

            arrowType = _arrowType;
            arrowCount = _arrowCount;
            arrowSize = _arrowSize;

            lineThickness = _lineThickness;
            lineCount = _lineCount;
            RefOverlays = _refOverlays;
            dotCodes = _dotCodes;
            dotIndices = _dotIndices;
            arrowflip = _arrowflip;
            linetype = _linetype;

            isCreate = _iscreate;
            // A null or empty port becomes "Center": passing "" or null stores "Center", while any
            // non-empty string is kept as given. The end port below follows the same rule.
            branchStartPort = string.IsNullOrEmpty(_branchStartPort) ? "Center" : _branchStartPort;
            hasExplicitBranchStartPort = _hasExplicitBranchStartPort;
            branchEndPort = string.IsNullOrEmpty(_branchEndPort) ? "Center" : _branchEndPort;
            hasExplicitBranchEndPort = _hasExplicitBranchEndPort;
        }
    }

    /// <summary>
    /// One reference overlay on a line: a name, an isNew string flag, object position and scale,
    /// text scale, position and size, text styling, and size, material and length values held as
    /// text.
    /// </summary>
    [System.Serializable]
    public class RefOverlayInfo
    {
        /// <summary>
        /// An empty Header only adds a blank heading above this field in the Unity inspector; it
        /// does not change stored data.
        /// </summary>
        [Header("")]
        public string name;
        public string isNew;
        public Vector3 refobjposition;
        public Vector3 refobjscale;
        public Vector3 reftextscale;
        public Vector3 reftextpos;
        public float reftextsize;

        public bool isbold;
        public bool isitalic;
        public bool isunderline;

        public bool ishighlight;

        public string highlightcol;
        public float highlightopacity;

        public string textcolor;
        public float textalpha;

        public string size;
        public string material;
        public string length;



        /// <summary>
        /// Copies every argument unchanged. size, material and length stay strings, so no numeric
        /// check is applied to them.
        /// </summary>
        public RefOverlayInfo(string _name,
            string _isNew,
            Vector3 _refobjpos,
            Vector3 _refobjscale,
            Vector3 _reftextscale,
            Vector3 _reftextpos,
            float _reftextsize,

            bool _isbold,
            bool _isitalic,
            bool _isunderline,

            bool _ishighlight,
            string _highlightcol,
            float _highlightOpacity,


            string _textcolor,
            float _textalpha,

            string _size,
            string _material,
            string _length
            )
        {
            name = _name;
            isNew = _isNew;
            refobjposition = _refobjpos;
            refobjscale = _refobjscale;
            reftextscale = _reftextscale;
            reftextpos = _reftextpos;
            reftextsize = _reftextsize;

            isbold = _isbold;
            isitalic = _isitalic;
            isunderline = _isunderline;

            ishighlight = _ishighlight;
            highlightcol = _highlightcol;
            highlightopacity = _highlightOpacity;

            textcolor = _textcolor;
            textalpha = _textalpha;

            size = _size;
            material = _material;
            length = _length;

        }
    }

    /// <summary>
    /// Holds one dot: the line codes and index it carries, its drain size, connection point,
    /// rotation and pivot, reference and invert-level text with their colours, opacities, sizes and
    /// font flags, bend, blind and branch flags, sewer and chamber types, two attach positions and
    /// blind-parallel data.
    /// </summary>
    [System.Serializable]
    public class DotInfo
    {
        public string linecode;
        public string blindlinecode;
        public int indexOnLine;
        public float colorOpacity;
        public string colorHex;
        /// <summary>
        /// Header attributes in this class only group fields in the inspector and have no effect on
        /// the data.
        /// </summary>
        [Header("DrainStuff")]
        public Vector3 DrainSize;
        public Vector3 ConnectionPoint;
        public Vector3 DrainRotation;
        public Vector2 Pivot;
        public string objectName;
        public string objTag;

        [Header("General")]
        public string reference;
        /// <summary>
        /// reference and invertlevel are strings, so their text is stored exactly as given rather
        /// than as numbers.
        /// </summary>
        public string invertlevel;

        public Vector3 position;
        public string code;

        [Header("")]
        public string RefHexColour;
        public string ILHexColour;

        public float refopacity;
        public float ILopacity;

        [Header("Bools")]
        public bool isbend;

        public bool isblindpoint;
        public bool isbranchMh;

        [Header("")]

        public Vector3 rotation;
        public Vector3 refpos;
        public float refsize;
        public float ilsize;

        public bool isRefbold;
        public bool isILbold;
        public bool isRefitalic;
        public bool isILitalic;
        public bool isRefunderline;
        public bool isILunderline;

        public bool ishighlight;
        public string highlightcol;
        public float highlightopacity;

        [Header("Preference")]
        public string Sewertype;
        public string chambertype;

        public Vector3 AttachPosA;
        public Vector3 AttachPosB;

        public bool isCombineNode;
        public bool hasBlindParallelData;
        public int blindTargetLane;
        public string blindTargetCoreLineCode;
        public Vector3 blindLogicalPosition;

        /// <summary>
        /// Leaves every field at its default: null strings, zero vectors and numbers, false flags,
        /// with blindTargetLane at 0 rather than the -1 that the full constructor defaults to.
        /// </summary>
        public DotInfo() { }

        /// <summary>
        /// The last four parameters are optional. Leaving them out gives hasBlindParallelData
        /// false, blindTargetLane -1, an empty blindTargetCoreLineCode and a zero
        /// blindLogicalPosition.
        /// </summary>
        public DotInfo(string _linecode,
            string _blindlinecode,
            int _IndexOnLine,
            float _opacity,
            string _ColorHex,
            Vector3 _DrainSize,
            Vector3 _connectionPoint,
            Vector3 _DrainRotation,
            Vector2 _pivot,
            string _objname,
            string _objtag,
            string _Reference,
            string _InvertLevel,
            Vector3 _position,
            string _code,
            string _RefHexColour,
            string _IlHexColour,
            float _refopacity,
            float _ilopacity,

            bool _isbend,
            bool _isblindpoint,
            bool _isbranchmh,
            Vector3 _rotation,
            Vector3 _refpos,

            float _refsize,
            float _ilsize,
            bool _isRefbold,
            bool _isILBold,
            bool _isRefitalic,
            bool _isILitalic,
            bool _isRefunderline,
            bool _isILunderline,

            bool _ishighlight,
            string _highlightcol,
            float _highlightopacity,

            string _sewertype,
            string _chambertype,

            Vector3 _AttachPointA,
            Vector3 _AttachPointB,
            bool _isCombineNode,
            bool hasBlindParallelData = false,
            int blindTargetLane = -1,
            string blindTargetCoreLineCode = "",
            Vector3 blindLogicalPosition = default
        )
        {
            linecode = _linecode;
            blindlinecode = _blindlinecode;
            indexOnLine = _IndexOnLine;
            colorOpacity = _opacity;
            colorHex = _ColorHex;
            DrainSize = _DrainSize;
            ConnectionPoint = _connectionPoint;
            DrainRotation = _DrainRotation;
            Pivot = _pivot;
            objectName = _objname;
            objTag = _objtag;
            reference = _Reference;
            invertlevel = _InvertLevel;
            // Only position is flattened to z = 0, so (1, 2, 5) becomes (1, 2, 0). Rotation,
            // refpos, both attach positions and blindLogicalPosition keep whatever z they were
            // given.
            position = new Vector3 (_position.x, _position.y, 0);
            code = _code;

            RefHexColour = _RefHexColour;
            ILHexColour = _IlHexColour;

            refopacity = _refopacity;
            ILopacity = _ilopacity;

            isbend = _isbend;
            isblindpoint = _isblindpoint;
            isbranchMh = _isbranchmh;

            rotation = _rotation;
            refpos = _refpos;

            refsize = _refsize;
            ilsize = _ilsize;

            isRefbold = _isRefbold;
            isILbold = _isILBold;
            isRefitalic = _isRefitalic;
            isILitalic = _isILitalic;
            isRefunderline = _isRefunderline;
            isILunderline = _isILunderline;

            ishighlight = _ishighlight;
            highlightcol = _highlightcol;
            highlightopacity = _highlightopacity;

            Sewertype = _sewertype;
            chambertype = _chambertype;

            AttachPosA = _AttachPointA;
            AttachPosB = _AttachPointB;

            isCombineNode = _isCombineNode;
            this.hasBlindParallelData = hasBlindParallelData;
            this.blindTargetLane = blindTargetLane;
            this.blindTargetCoreLineCode = blindTargetCoreLineCode;
            this.blindLogicalPosition = blindLogicalPosition;
        }
    }

    /// <summary>
    /// Pairs a name with a position.
    /// </summary>
    [System.Serializable]
    public class corelineInfo
    {

        public string name;
        public Vector3 position;

        public corelineInfo(string _name, Vector3 _position)
        {
            name = _name;
            position = _position;
        }
    }
    /// <summary>
    /// Names a run, gives its local position and lists line code strings.
    /// </summary>
    [Serializable]
    public class RunInfo
    {
        public string runName;
        public Vector3 runLocalPosition;
        public List<string> lineCodes;

        /// <summary>
        /// The runPosition parameter is stored into runLocalPosition, and the lineCodes list is
        /// kept by reference, not copied.
        /// </summary>
        public RunInfo(string runName, Vector3 runPosition, List<string> lineCodes)
        {
            this.runName = runName;
            this.runLocalPosition = runPosition;
            this.lineCodes = lineCodes;

        }
    }

    /// <summary>
    /// Drawing-wide settings: file name, grid options, image opacity, scale, rotation, rect and UV
    /// values, view position and zoom, map toggle with latitude, longitude, zoom, type, opacity and
    /// size, the label list, a global sorting value and four label visibility flags.
    /// </summary>
    [System.Serializable]
    public class DrawingInfo
    {
        public string filename;
        public float gridsize;
        public float gridopacity;
        public string gridType;
        /// <summary>
        /// gridToggle, gridSnap and gridGuide are strings, not bools.
        /// </summary>
        public string gridToggle;
        public string gridSnap;
        public string gridGuide;
        public float imageopacity;
        public Vector3 ImageScale;
        public Vector3 ImageRotation;
        /// <summary>
        /// RectSize packs four values into a Vector4, and UV_XY and UV_WH hold two Vector2 pairs.
        /// </summary>
        public Vector4 RectSize;
        public Vector2 UV_XY;
        public Vector2 UV_WH;

        public Vector3 drawingpos;
        public float drawingZoom;

        public bool isGmapenabled;

        /// <summary>
        /// lat and lon are floats, so they are held at single precision.
        /// </summary>
        public float lat;
        public float lon;
        public int GmapZoom;
        public string maptype;
        public float GmapOpacity;

        public Vector2 mapSize;

        public List<LabelInfo> labels;
        public List<LabelInfo> defects;

        public int globalSortingValue;

        public bool showAllLabels;
        public bool showRoadLabels;
        public bool showPOILabels;
        public bool showTransitLabels;

        /// <summary>
        /// The map values arrive together on one parameter line in this order: latitude, longitude,
        /// zoom, type, opacity and size.
        /// </summary>
        public DrawingInfo(string _filename, float _gridSize,
            float _gridopacity,
            string _gridType,
            string _GridToggle,
            string _gridSnap,
            string _gridGuide,

            float _imageopacity,
            Vector3 _ImagePos,
            Vector3 _ImageScale,
            Vector3 _ImageRotation,
            Vector4 _rectSize,
            Vector2 _UV_XY,
            Vector2 _UV_WH,

            Vector3 _drawingpos,
            float _drawingZoom,
            bool _isGmapEnabled,

            float _lat, float _lon, int _gmapZoom, string _maptype, float _gmapopacity, Vector2 _mapsize,

            List<LabelInfo> _labels,

            int _globalSortingValue,

            bool _showalllabels,
            bool _showroadlabels,
            bool _showpoilabels,
            bool _showtransitlabels
            )
        {
            filename = _filename;
            gridsize = _gridSize;
            gridopacity = _gridopacity;
            gridType = _gridType;
            gridToggle = _GridToggle;
            gridSnap = _gridSnap;
            gridGuide = _gridGuide;
            imageopacity = _imageopacity;

            mapSize = _mapsize;

            ImageScale = _ImageScale;
            ImageRotation = _ImageRotation;

            RectSize = _rectSize;
            UV_XY = _UV_XY;
            UV_WH = _UV_WH;

            drawingpos = _drawingpos;
            drawingZoom = _drawingZoom;

            isGmapenabled = _isGmapEnabled;

            lat = _lat;
            lon = _lon;
            GmapZoom = _gmapZoom;
            maptype = _maptype;
            GmapOpacity = _gmapopacity;

            labels = _labels;
            // defects is always null after construction, and only labels comes from the arguments,
            // so any reader of defects must allow for null.
            defects = null;

            globalSortingValue = _globalSortingValue;

            showAllLabels = _showalllabels;
            showRoadLabels = _showroadlabels;
            showPOILabels = _showpoilabels;
            showTransitLabels = _showtransitlabels;
        }
    }
    /// <summary>
    /// A header and content text pair.
    /// </summary>
    [Serializable]
    public class BlockData
    {
        public string headerText;
        public string contentText;

        public BlockData(string _headerText, string _contentText)
        {
            headerText = _headerText;
            contentText = _contentText;
        }
    }
}
