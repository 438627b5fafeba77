/*
 * Each frame, in LateUpdate, the anchor is moved onto its target: FollowTarget places it on a
 * chamber point or at a fraction along one pipe segment, and UpdateLeader then draws the leader
 * from the anchor to a side of the content box. While the label is bound to a pipe, it lists
 * itself in that pipe's labels, and it leaves that list when it rebinds or is destroyed.
 * GetLabelInfo and ApplyLabelInfo convert to and from the LabelInfo save record. Undo states are
 * LabelUndoInfo records, copied through JSON, with the image kept as an undo-cache id. Text edits
 * are snapshotted when the field is selected and recorded when editing ends.
 */
using System.Collections.Generic;
using DataModels;
using SaveBuildManagerNamespace;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A label: an anchor point (the object itself) pinned freely, to a point along a pipe, or to a
/// chamber, and a content box (text, optional image) joined to the anchor by a leader line. The
/// anchor follows its target; the content box keeps its offset from the anchor.
/// </summary>
public class LabelController : MonoBehaviour
{
    // Stored as ints in LabelInfo; the numbers are part of the saved format.
    public enum AttachmentType { Free = 0, Line = 1, Chamber = 2 }
    public enum AnchorStyle { Dot = 0, Arrow = 1, None = 2 }
    public enum LeaderStyle { Straight = 0, Elbow = 1 }
    public enum ContentConnection { Auto = 0, Left = 1, Right = 2, Top = 3, Bottom = 4 }

    public string code;

    [Header("Target")]
    public AttachmentType attachmentType;
    public string lineCode;
    /// <summary>
    /// A negative index means no lane; a lane is only applied when the pipe has more than one line.
    /// </summary>
    public int targetLaneIndex = -1;
    public int targetSegmentIndex;
    /// <summary>
    /// The fraction along the chosen segment, clamped to 0..1 when used.
    /// </summary>
    public float targetSegmentT = 0.5f;
    public string attachedTargetCode;
    /// <summary>
    /// An offset in the chamber's local space, so the anchor follows the chamber's movement,
    /// rotation and scale.
    /// </summary>
    public Vector3 attachedTargetLocalOffset;

    [Header("Style")]
    public AnchorStyle anchorStyle;
    public LeaderStyle leaderStyle;
    public ContentConnection contentConnection;
    public bool leaderVisible = true;
    public bool contentBoxVisible = true;
    public int imageSize = 64;
    public bool imageEnabled;
    /// <summary>
    /// Records below version 2 are read as legacy in ApplyLabelInfo.
    /// </summary>
    public int labelDataVersion = 2;

    [Header("Parts")]
    public Image AnchorMarker;
    public RectTransform Content;
    public TMP_InputField TextField;
    public Image Background;
    public Image Border;
    public RawImage LabelImage;
    public LineRenderer Leader;
    /// <summary>
    /// The length of the stub that an elbow leader draws out from the content box edge.
    /// </summary>
    public float leaderElbowLength = 8f;

    /// <summary>Snapshot (LabelUndoInfo JSON) taken before an edit; RecordLabelEditAction compares against it.</summary>
    public string prevLabelData;

    private string imageBase64 = "";
    /// <summary>
    /// Cached targets; FollowTarget looks them up again when they go stale.
    /// </summary>
    private lineController boundLine;
    private ChamberProperties boundChamber;

    private void Awake()
    {
        if (string.IsNullOrEmpty(code))
            code = SaveBuildManager.NewCode();
    }

    private void Start()
    {
        if (TextField != null)
        {
            // The state before typing is captured on select, so onEndEdit can record the change as
            // a single undo step.
            TextField.onSelect.AddListener(_ => prevLabelData = SaveLabelUndoData());
            TextField.onEndEdit.AddListener(_ => RecordLabelEditAction("[Label] Text"));
        }
    }

    private void OnDestroy()
    {
        // This keeps a destroyed label out of its pipe's labels list.
        if (boundLine != null && boundLine.labels != null)
            boundLine.labels.Remove(this);
    }

    private void LateUpdate()
    {
        FollowTarget();
        UpdateLeader();
    }

    #region Target and leader

    /// <summary>Moves the anchor onto its pipe point or chamber when attached to one.</summary>
    private void FollowTarget()
    {
        if (SaveBuildManager.Instance == null)
            return;

        if (attachmentType == AttachmentType.Chamber)
        {
            // Looked up again only when the chamber went (deleted, hidden) or the target changed.
            bool stillBound = boundChamber != null && boundChamber.gameObject.activeInHierarchy && boundChamber.code == attachedTargetCode;
            // When the binding is stale, the lookup result is cached in boundChamber, even when it
            // is null, and used at once.
            ChamberProperties chamber = stillBound ? boundChamber : boundChamber = SaveBuildManager.Instance.FindChamber(attachedTargetCode);
            if (chamber != null)
                transform.position = chamber.transform.TransformPoint(attachedTargetLocalOffset);
        }
        else if (attachmentType == AttachmentType.Line)
        {
            // The pipe is rebound when none is bound or lineCode no longer matches the bound
            // pipe's code.
            lineController line = boundLine != null && boundLine.code == lineCode ? boundLine : BindLine();
            if (line != null && TryGetLinePoint(line, out Vector3 point))
                transform.position = point;
        }
    }

    private bool TryGetLinePoint(lineController line, out Vector3 point)
    {
        point = Vector3.zero;
        LineRenderer renderer = line.lineRenderer;
        if (renderer == null || renderer.positionCount < 2)
            return false;

        // The index is clamped to a real segment: with 5 points the segments are 0..3, so an index
        // of 7 uses segment 3.
        int segment = Mathf.Clamp(targetSegmentIndex, 0, renderer.positionCount - 2);
        Vector3 a = renderer.GetPosition(segment);
        Vector3 b = renderer.GetPosition(segment + 1);
        // Local-space points are converted to world space so that they match transform.position.
        if (!renderer.useWorldSpace)
        {
            a = renderer.transform.TransformPoint(a);
            b = renderer.transform.TransformPoint(b);
        }

        // A t of 0.25 places the point a quarter of the way from a to b.
        point = Vector3.Lerp(a, b, Mathf.Clamp01(targetSegmentT));
        if (targetLaneIndex >= 0 && line.lineCount > 1)
            point = line.GetParallelLaneWorldPosition(point, targetLaneIndex);
        // The label keeps its own depth rather than the pipe's.
        point.z = transform.position.z;
        return true;
    }

    private lineController BindLine()
    {
        // The label leaves the old pipe's list first, so it is never listed on two pipes.
        if (boundLine != null && boundLine.labels != null)
            boundLine.labels.Remove(this);

        boundLine = SaveBuildManager.Instance != null ? SaveBuildManager.Instance.FindLine(lineCode) : null;
        if (boundLine != null)
        {
            if (boundLine.labels == null)
                boundLine.labels = new List<LabelController>();
            if (!boundLine.labels.Contains(this))
                boundLine.labels.Add(this);
        }
        return boundLine;
    }

    private void UpdateLeader()
    {
        if (Leader == null)
            return;

        Leader.enabled = leaderVisible && Content != null;
        if (!Leader.enabled)
            return;

        Vector3 anchor = transform.position;
        // GetWorldCorners fills the corners as bottom-left, top-left, top-right, bottom-right; the
        // centre is the midpoint of the two opposite corners 0 and 2.
        Vector3[] corners = new Vector3[4];
        Content.GetWorldCorners(corners);
        Vector3 centre = (corners[0] + corners[2]) * 0.5f;

        ContentConnection side = contentConnection;
        if (side == ContentConnection.Auto)
        {
            Vector3 d = anchor - centre;
            // Auto picks the side on the dominant axis of the anchor's offset from the centre; an
            // offset of (-50, 10) gives Left, and a tie goes to the horizontal sides.
            side = Mathf.Abs(d.x) >= Mathf.Abs(d.y)
                ? (d.x < 0f ? ContentConnection.Left : ContentConnection.Right)
                : (d.y < 0f ? ContentConnection.Bottom : ContentConnection.Top);
        }

        Vector3 edge;
        Vector3 stub;
        switch (side)
        {
            case ContentConnection.Left:
                edge = (corners[0] + corners[1]) * 0.5f; stub = Vector3.left; break;
            case ContentConnection.Right:
                edge = (corners[2] + corners[3]) * 0.5f; stub = Vector3.right; break;
            case ContentConnection.Top:
                edge = (corners[1] + corners[2]) * 0.5f; stub = Vector3.up; break;
            default:
                edge = (corners[0] + corners[3]) * 0.5f; stub = Vector3.down; break;
        }

        var path = new List<Vector3> { anchor };
        // An elbow adds a point leaderElbowLength out from the edge midpoint, giving the path
        // anchor, stub, edge.
        if (leaderStyle == LeaderStyle.Elbow)
            path.Add(edge + stub * leaderElbowLength);
        path.Add(edge);
        LineDrawController.ApplyPath(Leader, path, false);

        if (AnchorMarker != null && anchorStyle == AnchorStyle.Arrow)
        {
            // path[1] is the stub point for an elbow and the edge point for a straight leader; the
            // arrow points from it toward the anchor.
            Vector3 towards = anchor - path[1];
            float angle = Mathf.Atan2(towards.y, towards.x) * Mathf.Rad2Deg;
            AnchorMarker.transform.rotation = Quaternion.Euler(0f, 0f, angle);
        }
    }

    #endregion

    #region Save and restore

    private TMP_Text Text => TextField != null ? TextField.textComponent : null;
    private Image Highlight => TextField != null ? TextField.GetComponent<Image>() : null;

    /// <summary>
    /// The alpha is included in the hex string, whereas the text and highlight colours keep their
    /// alpha in separate fields.
    /// </summary>
    private static string ToHexRGBA(Color c) => "#" + ColorUtility.ToHtmlStringRGBA(c);

    private static Color FromHexRGBA(string hex, Color fallback)
    {
        // An empty or unparseable string returns the fallback, which is the part's current colour.
        return !string.IsNullOrEmpty(hex) && ColorUtility.TryParseHtmlString(hex, out Color c) ? c : fallback;
    }

    public LabelInfo GetLabelInfo()
    {
        Transform parent = transform.parent;
        // The content position is stored in the parent's space, the same space as localPosition;
        // without a Content box the anchor position is stored instead.
        Vector3 textPos = Content != null
            ? (parent != null ? parent.InverseTransformPoint(Content.position) : Content.position)
            : transform.localPosition;
        FontStyles style = Text != null ? Text.fontStyle : FontStyles.Normal;
        Image highlight = Highlight;

        // These arguments are positional, so their order has to match LabelInfo's constructor
        // parameters.
        return new LabelInfo(
            TextField != null ? TextField.text : "",
            transform.localPosition,
            textPos,
            style.HasFlag(FontStyles.Bold),
            style.HasFlag(FontStyles.Italic),
            style.HasFlag(FontStyles.Underline),
            highlight != null && highlight.enabled,
            SaveBuildManager.ToHex(highlight != null ? highlight.color : Color.yellow),
            highlight != null ? highlight.color.a : 0f,
            SaveBuildManager.ToHex(Text != null ? Text.color : Color.black),
            Text != null ? Text.color.a : 1f,
            Text != null ? Text.fontSize : 0f,
            lineCode,
            code,
            targetLaneIndex,
            targetSegmentIndex,
            targetSegmentT,
            (int)attachmentType,
            attachedTargetCode,
            attachedTargetLocalOffset,
            (int)anchorStyle,
            (int)leaderStyle,
            (int)contentConnection,
            leaderVisible,
            contentBoxVisible,
            ToHexRGBA(Leader != null ? Leader.startColor : Color.black),
            ToHexRGBA(Background != null ? Background.color : Color.white),
            ToHexRGBA(Border != null ? Border.color : Color.black),
            imageSize,
            imageEnabled,
            imageBase64);
    }

    public LabelUndoInfo GetLabelUndoInfo()
    {
        // The JSON round trip copies every field with a matching name from LabelInfo into
        // LabelUndoInfo; the image is then held as a cache id.
        LabelUndoInfo info = JsonUtility.FromJson<LabelUndoInfo>(JsonUtility.ToJson(GetLabelInfo()));
        info.imageAssetId = ActionManager.ImageUndoCache.Store(imageBase64);
        return info;
    }

    public string SaveLabelUndoData()
    {
        return JsonUtility.ToJson(GetLabelUndoInfo());
    }

    public void RecordLabelEditAction(string actionName)
    {
        SaveBuildManager.RecordEdit(actionName, "Label", prevLabelData, SaveLabelUndoData());
        prevLabelData = null;
    }

    /// <summary>Restores an undo state in place; the image comes back from the undo cache.</summary>
    public void ApplyLabelUndoInfo(LabelUndoInfo undo)
    {
        // The reverse round trip copies the shared fields back, and the image bytes are fetched
        // from the cache by id.
        LabelInfo info = JsonUtility.FromJson<LabelInfo>(JsonUtility.ToJson(undo));
        info.imageBase64 = ActionManager.ImageUndoCache.Get(undo.imageAssetId);
        // A version of 0 means the record carried none; without this, it would count as legacy,
        // since it is below 2.
        if (info.labelDataVersion == 0)
            info.labelDataVersion = labelDataVersion;
        ApplyLabelInfo(info);
    }

    public void ApplyLabelInfo(LabelInfo info)
    {
        code = string.IsNullOrEmpty(info.labelCode) ? code : info.labelCode;
        labelDataVersion = info.labelDataVersion;
        bool legacy = info.labelDataVersion < 2;

        attachmentType = (AttachmentType)info.attachmentType;
        lineCode = info.lineCode;
        targetLaneIndex = info.targetLaneIndex;
        targetSegmentIndex = info.targetSegmentIndex;
        targetSegmentT = info.targetSegmentT;
        attachedTargetCode = info.attachedTargetCode;
        attachedTargetLocalOffset = info.attachedTargetLocalOffset;
        anchorStyle = (AnchorStyle)info.anchorStyle;
        leaderStyle = (LeaderStyle)info.leaderStyle;
        contentConnection = (ContentConnection)info.contentConnection;
        // Labels written before version 2 carry no visibility flags; they showed both.
        leaderVisible = legacy || info.leaderVisible;
        contentBoxVisible = legacy || info.contentBoxVisible;
        // A size of 0 or less keeps the current image size.
        imageSize = info.imageSize > 0 ? info.imageSize : imageSize;
        imageEnabled = info.imageEnabled;

        transform.localPosition = new Vector3(info.defectpos.x, info.defectpos.y, 0f);
        if (Content != null)
        {
            Transform parent = transform.parent;
            Vector3 textPos = new Vector3(info.textpos.x, info.textpos.y, 0f);
            // This reverses GetLabelInfo, mapping the stored parent-space position back to world
            // space.
            Content.position = parent != null ? parent.TransformPoint(textPos) : textPos;
        }

        if (TextField != null)
            TextField.SetTextWithoutNotify(info.text ?? "");
        if (Text != null)
        {
            // A font size of 0 keeps the current size.
            if (info.fontsize > 0f)
                Text.fontSize = info.fontsize;
            Text.fontStyle = SaveBuildManager.MakeFontStyle(info.isbold, info.isitalic, info.isunderline);
            // A text alpha of 0 is read as fully opaque.
            Text.color = SaveBuildManager.FromHex(info.hexcolour, info.textalpha > 0f ? info.textalpha : 1f, Text.color);
        }
        if (Highlight != null)
        {
            Highlight.color = SaveBuildManager.FromHex(info.highlightcol, info.highlightopacity, Highlight.color);
            Highlight.enabled = info.ishighlight;
        }

        if (Leader != null)
        {
            Color leader = FromHexRGBA(info.leaderColour, Leader.startColor);
            Leader.startColor = leader;
            Leader.endColor = leader;
            // The anchor marker is tinted with the leader colour.
            if (AnchorMarker != null)
                AnchorMarker.color = leader;
        }
        if (AnchorMarker != null)
            AnchorMarker.enabled = anchorStyle != AnchorStyle.None;
        if (Background != null)
        {
            Background.color = FromHexRGBA(info.backgroundColour, Background.color);
            Background.enabled = contentBoxVisible;
        }
        if (Border != null)
        {
            Border.color = FromHexRGBA(info.borderColour, Border.color);
            Border.enabled = contentBoxVisible;
        }

        // This has to run after imageEnabled and imageSize are set, because SetImage reads both.
        SetImage(info.imageBase64);

        // A pipe label is bound here so that it joins its pipe's labels list straight away.
        if (attachmentType == AttachmentType.Line)
            BindLine();

        // The anchor and leader are placed at once, without waiting for the next LateUpdate.
        FollowTarget();
        UpdateLeader();
    }

    private void SetImage(string base64)
    {
        imageBase64 = base64 ?? "";
        if (LabelImage == null)
            return;

        LabelImage.texture = SaveBuildManager.TextureFromBase64(imageBase64);
        // The image is only shown when it is enabled and the bytes decoded into a texture.
        LabelImage.gameObject.SetActive(imageEnabled && LabelImage.texture != null);
        // The image box is square: an imageSize of 64 gives 64 by 64.
        LabelImage.rectTransform.sizeDelta = new Vector2(imageSize, imageSize);
    }

    #endregion
}
