/*
 * Converts drawing elements between live scene objects and the JSON of their DataModels info
 * classes, with static helpers for hex colours, culture-invariant numbers, undo steps, selection
 * and the sorting counter. Save*ToJson methods read an element's live state into an info object
 * and serialise it with JsonUtility, while Instantiate*FromInfo methods spawn the prefab that
 * SaveManager holds under SaveManager's parent for that kind, place it, and then apply the info's
 * fields. A saved code is kept when present; otherwise most kinds keep the prefab's own code, but
 * pipes get a fresh one. Pipes bind to chambers by code, so chambers must exist before their pipes
 * unless createMissingChambers builds them from the embedded dots. For a whole file, call
 * BeginBatchLoad, instantiate everything, and then run FinaliseBatchLoad as a coroutine, which
 * draws each queued pipe once after every chamber exists.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DataModels;
using DrainPlan;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SaveBuildManagerNamespace
{
    /// <summary>
    /// The per-element (de)serialiser. Builds every drawing element from the prefab SaveManager holds,
    /// under SaveManager's parent for that kind, applies every field of its info, and turns live
    /// elements back into the JSON of their DataModels class.
    /// </summary>
    public class SaveBuildManager : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake, so whichever instance wakes last is the one returned; static callers such
        /// as the road tool's style swap check it for null before using it.
        /// </summary>
        public static SaveBuildManager Instance { get; private set; }

        /// <summary>
        /// May be left empty in the inspector, because the SaveManager property fills it on first
        /// use.
        /// </summary>
        [SerializeField] private SaveManager saveManager;

        /// <summary>
        /// Matching is exact against the saved name once "(Clone)" is stripped; a name with no
        /// exact match falls back to a prefab of the same shape in InstantiateRoad.
        /// </summary>
        [Header("Roads")]
        /// <summary>
        /// Road pieces by name ("Road_Straight", "Road_bend_90_T", ...). A saved road is rebuilt from
        /// the prefab whose name matches the saved name.
        /// </summary>
        public List<GameObject> RoadPrefabs = new List<GameObject>();

        /// <summary>
        /// When this is empty, ApplyChamberStyle uses placement None, the default routing mode, the
        /// chamber's own scale mode, and the saved size as the display size.
        /// </summary>
        [Header("Styles")]
        /// <summary>
        /// Optional: supplies the scale mode, routing mode and node settings of a style when a chamber
        /// is rebuilt. Saved colour and size always win over the library's.
        /// </summary>
        public StyleLibrary styleLibrary;

        /// <summary>
        /// True from BeginBatchLoad until the last step of FinaliseBatchLoad; while it is set,
        /// InstantiateLineFromInfo queues pipes instead of drawing them.
        /// </summary>
        private bool isBatchLoading;
        /// <summary>
        /// May collect destroyed or repeated entries, so FinaliseBatchLoad filters out nulls and
        /// duplicates before drawing.
        /// </summary>
        private readonly List<lineController> pendingLines = new List<lineController>();
        /// <summary>
        /// Keyed by pipe, holding the overlays still to restore; ApplyPendingOverlays removes an
        /// entry as it uses it, so each set is applied at most once.
        /// </summary>
        private readonly Dictionary<lineController, List<RefOverlayInfo>> pendingOverlays =
            new Dictionary<lineController, List<RefOverlayInfo>>();

        private void Awake()
        {
            Instance = this;
        }

        public SaveManager SaveManager
        {
            get
            {
                // Looked up lazily and cached once found: GlobalRefs.App's SaveManager is
                // preferred, then a scene search; while it stays null, every Instantiate method
                // returns null.
                if (saveManager == null)
                {
                    saveManager = GlobalRefs.App != null && GlobalRefs.App.saveManager != null
                        ? GlobalRefs.App.saveManager
                        : FindFirstObjectByType<SaveManager>();
                }
                return saveManager;
            }
        }

        #region Shared helpers

        public const float UnitsPerMeter = 14.4f;

        public static string NewCode()
        {
            // The "N" format gives 32 hex digits with no hyphens, used as the code that ties
            // chambers, pipes and undo snapshots together.
            return Guid.NewGuid().ToString("N");
        }

        public static string ToHex(Color color)
        {
            // The alpha is dropped, so callers store opacity separately; opaque red gives
            // "#FF0000".
            return "#" + ColorUtility.ToHtmlStringRGB(color);
        }

        /// <summary>The colour of a "#RRGGBB" string with the given alpha; fallback when it does not parse.</summary>
        public static Color FromHex(string hex, float alpha, Color fallback)
        {
            // Any alpha in the parsed string is replaced by the alpha argument: FromHex("#00FF00",
            // 0.5, white) gives green at 0.5, while an empty or unparsable string gives white at
            // 0.5.
            if (!string.IsNullOrEmpty(hex) && ColorUtility.TryParseHtmlString(hex, out Color color))
            {
                color.a = alpha;
                return color;
            }
            fallback.a = alpha;
            return fallback;
        }

        public static string FloatToString(float value)
        {
            // The invariant culture keeps the decimal point fixed, so 0.5 is written "0.5" on
            // every machine and ParseFloat reads it back the same way.
            return value.ToString(CultureInfo.InvariantCulture);
        }

        public static float ParseFloat(string text, float fallback)
        {
            // Null, empty or unparsable text yields the fallback, so ParseFloat(null, 1f) gives 1.
            return float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float value) ? value : fallback;
        }

        public static FontStyles MakeFontStyle(bool bold, bool italic, bool underline)
        {
            // The flags are OR-ed together; all three false leave Normal, which clears any earlier
            // bold, italic or underline when assigned.
            FontStyles style = FontStyles.Normal;
            if (bold) style |= FontStyles.Bold;
            if (italic) style |= FontStyles.Italic;
            if (underline) style |= FontStyles.Underline;
            return style;
        }

        public static void MarkUnsaved()
        {
            // Reads GlobalRefs.App's SaveManager rather than the cached property, and leaves the
            // flag alone while a file is loading, so restoring a drawing does not mark it changed.
            SaveManager sm = GlobalRefs.App != null ? GlobalRefs.App.saveManager : null;
            if (sm != null && !sm.isLoading)
                sm.hasUnsavedChanges = true;
        }

        /// <summary>
        /// Records one Edit step with the old and new snapshots, under the tag ActionManager dispatches
        /// on. Nothing is recorded when there is no old snapshot or nothing changed.
        /// </summary>
        public static void RecordEdit(string actionName, string objectTag, string oldJson, string newJson)
        {
            // With no ActionManager nothing is recorded and the drawing is not marked unsaved; an
            // empty old snapshot also drops the step, as when recordRoadEditAction runs with no
            // prevRoadState.
            if (ActionManager.Instance == null || string.IsNullOrEmpty(oldJson) || string.IsNullOrEmpty(newJson))
                return;
            // Identical snapshot strings mean no visible change, such as enclosing a road that is
            // already enclosed, so no empty undo step is added.
            if (oldJson == newJson)
                return;

            // Both snapshots travel as a JSON string inside the action; the object tag, such as
            // "Road", tells ActionManager which kind of element to restore.
            var payload = new ActionManager.EditPayload { oldData = oldJson, newData = newJson };
            ActionManager.Instance.AddAction(actionName, ActionManager.ActionType.Edit, JsonUtility.ToJson(payload), objectTag);
            // Reached only after a step has been recorded, so a rejected edit never marks the
            // drawing unsaved.
            MarkUnsaved();
        }

        /// <summary>
        /// Selects a drawing element in select mode: every other selection is cleared, the element's
        /// transform box is shown and the style editor points at it.
        /// </summary>
        public static void SelectElement(GameObject element)
        {
            // A null element or a missing app does nothing at all.
            UIServiceHub app = GlobalRefs.App;
            if (element == null || app == null)
                return;
            // Selection only happens in drag mode; in any other mode a click leaves the selection
            // as it is, though a missing selection manager lets it through.
            if (app.selectionManager != null && app.selectionManager.currentMode != SelectionManager.Mode.drag)
                return;

            // Other selections are cleared first so that only this element stays selected.
            if (app.menuManager != null)
                app.menuManager.DeselectObjectsExcept(element);

            // The search includes inactive children because the transform box is normally hidden;
            // a box sitting on the element root itself is not toggled.
            TransformBoxHandler box = element.GetComponentInChildren<TransformBoxHandler>(true);
            if (box != null && box.gameObject != element)
                box.gameObject.SetActive(true);

            if (app.objectSelectManager != null)
                app.objectSelectManager.Selected = element;

            // Looked up by a scene search on every call, so the style editor needs no
            // registration.
            StyleEditor styleEditor = FindFirstObjectByType<StyleEditor>();
            if (styleEditor != null)
                styleEditor.SetTarget(element);
        }

        /// <summary>Keeps the global sorting counter above an order restored from a file or an undo step.</summary>
        public static void ReserveSortingOrder(int order)
        {
            // The counter is pushed one past the restored order: peek 10 with order 12 sets 13,
            // order 10 sets 11, and order 5 leaves it unchanged, so new elements draw above
            // restored ones.
            SortingManager sorting = GlobalRefs.SortingManager;
            if (sorting != null && order >= sorting.PeekSortingOrder())
                sorting.SetSortingOrder(order + 1);
        }

        public static Texture2D TextureFromBase64(string base64)
        {
            // No data means no texture, and the caller gets null.
            if (string.IsNullOrEmpty(base64))
                return null;
            try
            {
                // The 2x2 size is only a placeholder, because LoadImage resizes the texture to the
                // decoded image; bytes that do not decode give null.
                var texture = new Texture2D(2, 2);
                return texture.LoadImage(Convert.FromBase64String(base64)) ? texture : null;
            }
            catch (FormatException)
            {
                return null;
            }
        }

        public ChamberProperties FindChamber(string code)
        {
            if (string.IsNullOrEmpty(code) || SaveManager == null || SaveManager.DotParent == null)
                return null;
            // Without the includeInactive flag only active chambers are searched; with duplicate
            // codes the first in hierarchy order wins.
            return SaveManager.DotParent.GetComponentsInChildren<ChamberProperties>().FirstOrDefault(c => c.code == code);
        }

        public lineController FindLine(string code)
        {
            if (string.IsNullOrEmpty(code) || SaveManager == null || SaveManager.LineParent == null)
                return null;
            // Unlike FindChamber, inactive pipes are included, so a hidden pipe can still be found
            // and relinked.
            return SaveManager.LineParent.GetComponentsInChildren<lineController>(true).FirstOrDefault(l => l.code == code);
        }

        private static GameObject Spawn(GameObject prefab, Transform parent, string name)
        {
            // A missing prefab is logged and gives null, and every Instantiate method stops there.
            if (prefab == null)
            {
                Debug.LogWarning("[SaveBuildManager] Missing prefab for " + name);
                return null;
            }
            // Instantiating with worldPositionStays false keeps the prefab's local values relative
            // to the new parent before the saved values are applied.
            GameObject go = Instantiate(prefab, parent, false);
            // With no name, Unity's "(Clone)" name stays; road and foliage lookups strip that
            // suffix.
            if (!string.IsNullOrEmpty(name))
                go.name = name;
            // Activated even if the prefab is stored inactive.
            go.SetActive(true);
            return go;
        }

        private static void ApplyRect(GameObject go, Vector3 localPosition, Vector2 size, Vector3 rotation)
        {
            // Z is forced to 0 so every element sits on the drawing plane, whatever depth was
            // saved.
            go.transform.localPosition = new Vector3(localPosition.x, localPosition.y, 0f);
            // This sets world rotation, matching the rotation.eulerAngles that the save side
            // records.
            go.transform.rotation = Quaternion.Euler(rotation);
            RectTransform rect = go.GetComponent<RectTransform>();
            // A zero size means none was stored, so the prefab's size stays.
            if (rect != null && size != Vector2.zero)
                rect.sizeDelta = size;
        }

        #endregion

        #region Chambers

        /// <summary>
        /// Saves a chamber root, an Aco root or an Aco's point as DotInfo JSON. With
        /// resolveLineBinding the line code and index come from the chamber's live primary line.
        /// </summary>
        public string SaveDotToJson(GameObject obj, bool resolveLineBinding = false)
        {
            // Null input gives null and nothing is written.
            if (obj == null)
                return null;

            AcoScript aco = obj.GetComponent<AcoScript>();
            // The object may be an Aco root or a child of one, such as its point, so parents are
            // searched as well.
            if (aco == null)
                aco = obj.GetComponentInParent<AcoScript>();

            // For an Aco the chamber data lives on its point; otherwise the object itself must
            // carry ChamberProperties, and anything else returns null.
            ChamberProperties cp = aco != null ? aco.Point : obj.GetComponent<ChamberProperties>();
            if (cp == null)
                return null;

            // The root is what gets positioned and named; for an Aco that is the Aco, not its
            // point.
            Transform root = aco != null ? aco.transform : cp.transform;
            RectTransform rootRect = root.GetComponent<RectTransform>();

            // A zero chamber size is first synced from the rect, so a real size is written.
            if (cp.chamberSize == Vector2.zero)
                cp.SyncChamberSizeFromRect();

            // By default the stored binding is written; with resolveLineBinding the live primary
            // pipe's code and the chamber's current index on it replace it.
            string lineCode = cp.linecode;
            int indexOnLine = cp.index;
            if (resolveLineBinding && cp.line != null)
            {
                lineCode = cp.line.code;
                indexOnLine = cp.GetIndexOnLine();
            }

            // For an Aco this is the point's offset inside the Aco; for a chamber it is its node's
            // local position; with neither it stays zero.
            Vector3 connectionPoint = Vector3.zero;
            if (aco != null)
                connectionPoint = cp.transform.localPosition;
            else if (cp.node != null)
                connectionPoint = cp.node.transform.localPosition;

            // Text colours, opacities, sizes and styles fall back to black, 1, 0 and false when an
            // input field is missing.
            TMP_Text refText = cp.ReferenceInputField != null ? cp.ReferenceInputField.textComponent : null;
            TMP_Text ilText = cp.ILInputField != null ? cp.ILInputField.textComponent : null;
            // The highlight colour and opacity are written only when highlighted; otherwise yellow
            // and 0 are stored.
            bool highlight = cp.isHighlight();
            // Blind-lane data counts only for a blind chamber with a lane of 0 or more; otherwise
            // -1, an empty code and zero are written, the same reset InstantiateDotFromInfo
            // applies.
            bool hasBlindData = cp.ChamberBlind && cp.blindTargetLane >= 0;

            // The arguments are positional, so their order must follow DotInfo's constructor
            // exactly; the chamber colour's alpha goes in separately from its hex.
            DotInfo info = new DotInfo(
                lineCode,
                cp.blindlinecode,
                indexOnLine,
                cp.chamberColor.a,
                cp.GetChamberColorAsHexCode(),
                cp.chamberSize,
                connectionPoint,
                cp.transform.localEulerAngles,
                rootRect != null ? rootRect.pivot : new Vector2(0.5f, 0.5f),
                root.gameObject.name,
                cp.gameObject.tag,
                cp.ReferenceInputField != null ? cp.ReferenceInputField.text : "",
                cp.ILInputField != null ? cp.ILInputField.text : "",
                root.localPosition,
                cp.code,
                refText != null ? cp.GetRefColourAsHex() : "#000000",
                ilText != null ? cp.GetILColourAsHex() : "#000000",
                refText != null ? refText.color.a : 1f,
                ilText != null ? ilText.color.a : 1f,
                cp.isBend,
                cp.ChamberBlind,
                cp.Branchpoint,
                root.rotation.eulerAngles,
                cp.ReferenceText != null ? cp.ReferenceText.transform.localPosition : Vector3.zero,
                refText != null ? refText.fontSize : 0f,
                ilText != null ? ilText.fontSize : 0f,
                refText != null && cp.IsRefBold(),
                ilText != null && cp.IsILBold(),
                refText != null && cp.IsRefItalic(),
                ilText != null && cp.IsILItalic(),
                refText != null && cp.IsRefUnderline(),
                ilText != null && cp.IsILUnderline(),
                highlight,
                highlight ? cp.GethighlightColAsHex() : "#FFFF00",
                highlight ? cp.GetHighlightColOpacity() : 0f,
                cp.sewerType.ToString(),
                cp.drainStyle.ToString(),
                cp.AttachPointA != null ? cp.AttachPointA.transform.localPosition : Vector3.zero,
                cp.AttachPointB != null ? cp.AttachPointB.transform.localPosition : Vector3.zero,
                cp.isCombineNode,
                hasBlindData,
                hasBlindData ? cp.blindTargetLane : -1,
                hasBlindData ? cp.blindTargetCoreLineCode : "",
                hasBlindData ? cp.blindLogicalPosition : Vector3.zero);

            return JsonUtility.ToJson(info);
        }

        /// <summary>
        /// Builds a chamber (or an Aco when objTag is "Aco") under DotParent and applies every field
        /// of the info. With notifyLines the lines already bound to it are rebuilt; with relinkLines it
        /// is bound back to the live lines named by its line codes, taking the place of its destroyed
        /// predecessor in their dots.
        /// </summary>
        public GameObject InstantiateDotFromInfo(DotInfo info, bool notifyLines, bool relinkLines)
        {
            // Null info or no SaveManager gives null and nothing is spawned.
            if (info == null || SaveManager == null)
                return null;

            // Only the exact tag "Aco" picks the Aco prefab; every other tag builds a plain
            // chamber.
            bool isAco = info.objTag == "Aco";
            GameObject prefab = isAco ? SaveManager.AcoPrefab : SaveManager.DotPrefab;
            // The root takes the saved object name, so a rebuilt chamber keeps its name.
            GameObject root = Spawn(prefab, SaveManager.DotParent, info.objectName);
            if (root == null)
                return null;

            AcoScript aco = isAco ? root.GetComponent<AcoScript>() : null;
            // As when saving, an Aco's data is on its point, so cp can be a child of the root.
            ChamberProperties cp = aco != null ? aco.Point : root.GetComponent<ChamberProperties>();
            // If the prefab lacks ChamberProperties, the root is still returned, already spawned
            // but without its saved data.
            if (cp == null)
            {
                Debug.LogWarning("[SaveBuildManager] Chamber prefab has no ChamberProperties.");
                return root;
            }

            // An empty saved code keeps whatever code the chamber already has.
            cp.code = string.IsNullOrEmpty(info.code) ? cp.code : info.code;
            // These copy the stored binding only; RelinkChamber or the pipes' BindLineDots connect
            // the chamber to live pipes.
            cp.linecode = info.linecode;
            cp.blindlinecode = info.blindlinecode;
            cp.index = info.indexOnLine;
            cp.isBend = info.isbend;
            cp.ChamberBlind = info.isblindpoint;
            cp.Branchpoint = info.isbranchMh;
            cp.isCombineNode = info.isCombineNode;
            // An unparsable sewer type keeps the prefab's value.
            if (Enum.TryParse(info.Sewertype, out SewerType sewer))
                cp.sewerType = sewer;

            // Without the blind flag the lane fields are reset to -1, an empty code and zero, so
            // no stale lane data survives.
            cp.blindTargetLane = info.hasBlindParallelData ? info.blindTargetLane : -1;
            cp.blindTargetCoreLineCode = info.hasBlindParallelData ? info.blindTargetCoreLineCode : string.Empty;
            cp.blindLogicalPosition = info.hasBlindParallelData ? info.blindLogicalPosition : Vector3.zero;

            RectTransform rootRect = root.GetComponent<RectTransform>();
            // A zero pivot means none was stored; the pivot is set before the position so the
            // position refers to the final pivot.
            if (rootRect != null && info.Pivot != Vector2.zero)
                rootRect.pivot = info.Pivot;
            // Z is flattened to 0, as in ApplyRect.
            root.transform.localPosition = new Vector3(info.position.x, info.position.y, 0f);

            // The Aco's point goes to the saved connection point inside the Aco.
            if (aco != null)
                cp.transform.localPosition = info.ConnectionPoint;

            // Applied before the attach points and text below, so those saved values are written
            // after anything the style sets.
            ApplyChamberStyle(cp, info, aco != null);

            // Attach points are placed only when the prefab has them.
            if (cp.AttachPointA != null) cp.AttachPointA.transform.localPosition = info.AttachPosA;
            if (cp.AttachPointB != null) cp.AttachPointB.transform.localPosition = info.AttachPosB;

            ApplyChamberReferences(cp, info);

            // Only the saved z rotation is used, through a call that keeps the reference label in
            // place.
            cp.SetRotationPreserveReference(info.rotation.z);
            // An Aco's point also gets its own saved local rotation.
            if (aco != null)
                cp.transform.localRotation = Quaternion.Euler(info.DrainRotation);
            // Set after the rotation calls, so the saved label offset is the final one.
            if (cp.ReferenceText != null)
                cp.ReferenceText.transform.localPosition = info.refpos;

            // Relinking comes before notifying, so pipes rebuilt from the notify already hold this
            // chamber.
            if (relinkLines)
                RelinkChamber(cp, info);

            // Off while a pipe builds missing chambers or a batch is loading, where geometry is
            // rebuilt later.
            if (notifyLines)
                cp.NotifyConnectedLineGeometry(true);

            return root;
        }

        private void ApplyChamberStyle(ChamberProperties cp, DotInfo info, bool isAco)
        {
            DrainStyle style = cp.drainStyle;
            // An empty or unknown saved type keeps the chamber's current style.
            if (!string.IsNullOrEmpty(info.chambertype) && Enum.TryParse(info.chambertype, out DrainStyle parsed))
                style = parsed;

            // A missing entry for the style behaves like having no library.
            DrainConfig library = styleLibrary != null ? styleLibrary.GetStyle(style) : null;
            Vector2 size = info.DrainSize;
            // Size precedence: the saved size, then the library's size, then the chamber's own;
            // saved 0x0 with library 600x600 gives 600x600.
            if (size == Vector2.zero)
                size = library != null ? library.styleSizeMM : cp.chamberSize;

            // The colour comes from the saved hex and opacity, falling back to the chamber's
            // colour; a plain chamber always uses a custom node at the saved connection point,
            // while an Aco takes the library's node settings or zero and no custom node.
            var config = new DrainConfig
            {
                sewerType = cp.sewerType,
                placementType = library != null ? library.placementType : PlacementType.None,
                drainStyle = style,
                styleColor = FromHex(info.colorHex, info.colorOpacity, cp.chamberColor),
                styleSizeMM = size,
                DisplaySizemm = library != null ? library.DisplaySizemm : size,
                scaleMode = library != null ? library.scaleMode : cp.scaleMode,
                routingMode = library != null ? library.routingMode : ChamberRoutingMode.Default,
                nodeLocalPosition = isAco
                    ? (library != null ? library.nodeLocalPosition : Vector2.zero)
                    : (Vector2)info.ConnectionPoint,
                useCustomNodePosition = isAco ? library != null && library.useCustomNodePosition : true
            };

            // The isAco flag goes along with the config.
            cp.SetChamberStyle(config, isAco);
            // Set again after SetChamberStyle, so the saved colour is the last one written.
            cp.SetChamberColorWithHex(info.colorHex, info.colorOpacity);
        }

        private static void ApplyChamberReferences(ChamberProperties cp, DotInfo info)
        {
            // Null texts become empty, so the fields and the visibility test below never see null.
            string reference = info.reference ?? "";
            string invert = info.invertlevel ?? "";

            if (cp.ReferenceInputField != null)
            {
                // Set without notify so value-changed listeners do not fire while the chamber is
                // being built.
                cp.ReferenceInputField.SetTextWithoutNotify(reference);
                ApplyTextStyle(cp.ReferenceInputField.textComponent, info.refsize, info.isRefbold, info.isRefitalic, info.isRefunderline);
                // Colour and alpha are set per field, and the alpha comes after the colour so a
                // stored opacity is what remains.
                cp.SetRefColourFromHex(info.RefHexColour);
                SetAlpha(cp.ReferenceInputField.textComponent, info.refopacity);
            }

            if (cp.ILInputField != null)
            {
                cp.ILInputField.SetTextWithoutNotify(invert);
                ApplyTextStyle(cp.ILInputField.textComponent, info.ilsize, info.isILbold, info.isILitalic, info.isILunderline);
                cp.SetILColourFromHex(info.ILHexColour);
                SetAlpha(cp.ILInputField.textComponent, info.ILopacity);
            }

            if (cp.TextSelected != null)
            {
                // The highlight is the Image on the selected-text object.
                Image highlight = cp.TextSelected.GetComponent<Image>();
                if (info.ishighlight)
                {
                    // When highlighted, the colour comes from the saved hex and then the alpha
                    // from the saved opacity.
                    cp.SetHighlightColFromHex(info.highlightcol);
                    if (highlight != null)
                    {
                        Color c = highlight.color;
                        c.a = info.highlightopacity;
                        highlight.color = c;
                    }
                }
                else if (highlight != null)
                {
                    // When not highlighted, the Image is switched off instead of being recoloured.
                    highlight.enabled = false;
                }
            }

            if (cp.textProperties != null)
            {
                // Previous and current values are both set to the loaded text, so they start
                // equal.
                cp.textProperties.previousRef = reference;
                cp.textProperties.previousIL = invert;
                cp.textProperties.currentReference = reference;
                cp.textProperties.currentInvertLevel = invert;
            }

            // The label shows only if either text has visible characters: a reference of "  " with
            // an empty invert level stays hidden.
            bool hasText = !string.IsNullOrWhiteSpace(reference) || !string.IsNullOrWhiteSpace(invert);
            if (cp.ReferenceText != null)
                cp.ReferenceText.SetActive(hasText);
            // The borders are always hidden on a freshly built chamber.
            if (cp.Borders != null)
                cp.Borders.SetActive(false);
        }

        private static void ApplyTextStyle(TMP_Text text, float size, bool bold, bool italic, bool underline)
        {
            if (text == null)
                return;
            // A size of 0 or less means none was stored, so the font size stays.
            if (size > 0f)
                text.fontSize = size;
            // The style is always overwritten, so three false flags reset it to Normal.
            text.fontStyle = MakeFontStyle(bold, italic, underline);
        }

        private static void SetAlpha(TMP_Text text, float alpha)
        {
            // Files written before opacities were stored read 0: the text keeps its own alpha.
            if (text == null || alpha <= 0f)
                return;
            // Only the alpha changes; the colour channels stay as set.
            Color c = text.color;
            c.a = alpha;
            text.color = c;
        }

        private void RelinkChamber(ChamberProperties cp, DotInfo info)
        {
            // Both the primary and the blind pipe are tried; a null or empty code finds nothing
            // and is skipped.
            foreach (string lineCode in new[] { info.linecode, info.blindlinecode })
            {
                lineController lc = FindLine(lineCode);
                if (lc == null)
                    continue;

                // The pipe is added to the chamber's list once, even if it is linked again.
                if (!cp.LineControllers.Contains(lc))
                    cp.LineControllers.Add(lc);
                // Only the primary pipe becomes the chamber's line; the blind pipe is just listed.
                if (lineCode == info.linecode)
                    cp.line = lc;

                // A pipe that already lists this chamber is left alone.
                if (lc.dots.Contains(cp))
                    continue;
                // Destroyed chambers compare equal to null, so the first null slot is where the
                // replaced chamber sat: dots [A, null, C] become [A, cp, C]; with no null slot the
                // pipe's dots stay unchanged.
                int slot = lc.dots.FindIndex(d => d == null);
                if (slot >= 0)
                    lc.dots[slot] = cp;
            }
        }

        #endregion

        #region Pipes

        public string SaveLineToJson(lineController lc)
        {
            if (lc == null)
                return null;

            List<RefOverlayInfo> overlays = new List<RefOverlayInfo>();
            foreach (OverlayLine overlay in lc.GetComponentsInChildren<OverlayLine>(true))
            {
                // Only overlays with a ReferenceScript beneath them are saved; the others are left
                // out.
                ReferenceScript rs = overlay.GetComponentInChildren<ReferenceScript>(true);
                if (rs != null)
                    overlays.Add(SaveReferenceOverlay(overlay, rs));
            }

            List<string> dotCodes = new List<string>();
            List<int> dotIndices = new List<int>();
            // Null dots are skipped but i keeps counting, so dots [A, null, C] save codes [A, C]
            // and indices [0, 2].
            for (int i = 0; i < lc.dots.Count; i++)
            {
                if (lc.dots[i] == null)
                    continue;
                dotCodes.Add(lc.dots[i].code);
                // The position on this pipe: a pass-through chamber's own index belongs to its primary line.
                dotIndices.Add(i);
            }

            // With no arrow renderer, the defaults saved are None, a count of 1, a size of 0 and
            // Forward.
            ArrowLineRenderer arrows = lc.arrowlinerenderer;
            // Positional arguments again, so their order must match LineInfo's constructor; the
            // colour's alpha is written as invariant text next to its hex.
            LineInfo info = new LineInfo(
                lc.code,
                lc.gameObject.name,
                lc.transform.localPosition,
                ToHex(lc.lineColor),
                FloatToString(lc.lineColor.a),
                lc.sewerType.ToString(),
                lc.isbranched,
                lc.isDownStream,
                lc.blindline,
                lc.isgullyline,
                arrows != null ? arrows.arrowType.ToString() : ArrowType.None.ToString(),
                arrows != null ? arrows.arrowCount : 1,
                arrows != null ? arrows.arrowSize : 0f,
                lc.lineThickness,
                lc.lineCount,
                overlays,
                dotCodes,
                dotIndices,
                arrows != null ? arrows.direction.ToString() : Direction.Forward.ToString(),
                lc.lineType.ToString(),
                "False",
                lc.branchStartPort.ToString(),
                lc.hasExplicitBranchStartPort,
                lc.branchEndPort.ToString(),
                lc.hasExplicitBranchEndPort);

            return JsonUtility.ToJson(info);
        }

        private static RefOverlayInfo SaveReferenceOverlay(OverlayLine overlay, ReferenceScript rs)
        {
            // A missing PipeReference falls back to size 0, Normal style, black opaque text and a
            // yellow highlight at 0 opacity.
            TMP_Text text = rs.PipeReference != null ? rs.PipeReference.textComponent : null;
            Image highlight = rs.PipeReference != null ? rs.PipeReference.GetComponent<Image>() : null;
            // The bold, italic and underline flags are read from one FontStyles value with
            // HasFlag.
            FontStyles style = text != null ? text.fontStyle : FontStyles.Normal;

            // The highlight is saved as on only when the Image exists and is enabled.
            return new RefOverlayInfo(
                rs.gameObject.name,
                "False",
                overlay.transform.localPosition,
                overlay.transform.localScale,
                rs.ReferenceBox != null ? rs.ReferenceBox.transform.localScale : Vector3.one,
                rs.ReferenceBox != null ? rs.ReferenceBox.transform.localPosition : Vector3.zero,
                text != null ? text.fontSize : 0f,
                style.HasFlag(FontStyles.Bold),
                style.HasFlag(FontStyles.Italic),
                style.HasFlag(FontStyles.Underline),
                highlight != null && highlight.enabled,
                highlight != null ? ToHex(highlight.color) : "#FFFF00",
                highlight != null ? highlight.color.a : 0f,
                text != null ? ToHex(text.color) : "#000000",
                text != null ? text.color.a : 1f,
                rs.Size,
                rs.Material,
                rs.Length);
        }

        /// <summary>
        /// Builds a pipe from the line prefab under LineParent (callers move it into its run) and binds
        /// it to its chambers by code. includeArea restores the reference overlays along the pipe;
        /// createMissingChambers builds chambers named by the line but absent, from the dots embedded
        /// in the info; skipReposition leaves the position to the caller. Geometry is rebuilt at once,
        /// or once per line in FinaliseBatchLoad during a batch load.
        /// </summary>
        public GameObject InstantiateLineFromInfo(LineInfo info, bool includeArea, bool createMissingChambers, bool skipReposition)
        {
            // Null info or no SaveManager gives null and nothing is spawned.
            if (info == null || SaveManager == null)
                return null;

            GameObject go = Spawn(SaveManager.LinePrefab, SaveManager.LineParent, info.Line_Name);
            if (go == null)
                return null;

            lineController lc = go.GetComponent<lineController>();
            if (lc == null)
            {
                Debug.LogWarning("[SaveBuildManager] Line prefab has no lineController.");
                return go;
            }

            // Unlike the other kinds, an empty saved code gets a new code rather than the
            // prefab's.
            lc.code = string.IsNullOrEmpty(info.code) ? NewCode() : info.code;
            lc.blindline = info.blindline;
            lc.isbranched = info.branchedline;
            lc.isDownStream = info.isDownStream;
            lc.isgullyline = info.isgullyline;
            // Each enum string that fails to parse keeps the prefab's value.
            if (Enum.TryParse(info.Type, out SewerType sewer)) lc.sewerType = sewer;
            if (Enum.TryParse(info.linetype, out LineType lineType)) lc.lineType = lineType;
            if (Enum.TryParse(info.branchStartPort, out ChamberBranchPort startPort)) lc.branchStartPort = startPort;
            if (Enum.TryParse(info.branchEndPort, out ChamberBranchPort endPort)) lc.branchEndPort = endPort;
            lc.hasExplicitBranchStartPort = info.hasExplicitBranchStartPort;
            lc.hasExplicitBranchEndPort = info.hasExplicitBranchEndPort;
            ArrowLineRenderer arrows = lc.arrowlinerenderer;
            if (arrows != null)
            {
                if (Enum.TryParse(info.arrowType, out ArrowType arrow)) arrows.arrowType = arrow;
                if (Enum.TryParse(info.arrowflip, out Direction direction)) arrows.direction = direction;
                // Counts of 0 or less become 1, and a size of 0 or less keeps the prefab's arrow
                // size.
                arrows.arrowCount = Mathf.Max(info.arrowCount, 1);
                if (info.arrowSize > 0f) arrows.arrowSize = info.arrowSize;
            }
            // A thickness of 0 or less means none was stored, so the prefab's thickness stays.
            lc.lineThickness = info.lineThickness > 0f ? info.lineThickness : lc.lineThickness;
            lc.lineCount = Mathf.Max(info.lineCount, 1);
            // The opacity is invariant text defaulting to 1; a bad hex keeps the prefab colour but
            // still takes the parsed opacity.
            lc.lineColor = FromHex(info.Color, ParseFloat(info.opacity, 1f), lc.lineColor);

            // With skipReposition the caller places the pipe, so the saved position is ignored.
            if (!skipReposition)
                go.transform.localPosition = info.lineobjpos;

            // Chambers are bound before any geometry is drawn, because the pipe is drawn through
            // them.
            BindLineDots(lc, info, createMissingChambers);

            // Overlays are kept only when asked for and not empty; they are restored after
            // geometry exists.
            if (includeArea && info.RefOverlays != null && info.RefOverlays.Count > 0)
                pendingOverlays[lc] = info.RefOverlays;

            // During a batch load the pipe is only queued, and FinaliseBatchLoad draws it once
            // every chamber exists.
            if (isBatchLoading)
            {
                pendingLines.Add(lc);
            }
            else
            {
                // A pipe needs at least two bound chambers to be drawn; with fewer it stays
                // undrawn.
                if (lc.dots.Count >= 2)
                    lc.RebuildGeometryNow(true, true, true);
                // Overlays are scheduled even when nothing was drawn, and they are applied a frame
                // later.
                if (pendingOverlays.ContainsKey(lc))
                    StartCoroutine(ApplyOverlaysAfterGeometry(lc));
            }

            return go;
        }

        private void BindLineDots(lineController lc, LineInfo info, bool createMissingChambers)
        {
            // The list is rebuilt only from the saved codes, so any dots in the prefab are
            // discarded.
            lc.dots.Clear();
            // With no codes saved, the pipe is left with no chambers.
            if (info.dotCodes == null)
                return;

            for (int i = 0; i < info.dotCodes.Count; i++)
            {
                string code = info.dotCodes[i];
                // Only active chambers are found, through FindChamber.
                ChamberProperties cp = FindChamber(code);

                // A missing chamber is built from the matching embedded DotInfo, without relinking
                // or notifying, since this pipe binds it here.
                if (cp == null && createMissingChambers && info.dots != null)
                {
                    DotInfo embedded = info.dots.FirstOrDefault(d => d != null && d.code == code);
                    if (embedded != null)
                    {
                        GameObject root = InstantiateDotFromInfo(embedded, false, false);
                        AcoScript aco = root != null ? root.GetComponent<AcoScript>() : null;
                        // The embedded chamber may be an Aco, whose data is on its point.
                        cp = aco != null ? aco.Point : root != null ? root.GetComponent<ChamberProperties>() : null;
                    }
                }

                // Unresolved codes are skipped, so the dots can be shorter than the codes: [A, B,
                // C] with B missing gives [A, C].
                if (cp == null)
                    continue;

                lc.dots.Add(cp);
                // The pipe is added to every chamber it passes through, once each.
                if (!cp.LineControllers.Contains(lc))
                    cp.LineControllers.Add(lc);
                // Only a chamber whose primary line is this pipe takes it as its line and takes an
                // index from it.
                if (cp.linecode != lc.code)
                    continue;
                // A chamber's index is its place on its own line (the pair DotInfo saves), not on every pipe through it.
                cp.line = lc;
                // The index comes from the same position i as the code; if no index is stored
                // there, the chamber's index stays.
                if (info.dotIndices != null && i < info.dotIndices.Count)
                    cp.index = info.dotIndices[i];
            }
        }

        private IEnumerator ApplyOverlaysAfterGeometry(lineController lc)
        {
            // The overlays are laid out by the geometry rebuild the caller runs after binding, so they
            // are restored a frame later.
            yield return null;
            ApplyPendingOverlays(lc);
        }

        private void ApplyPendingOverlays(lineController lc)
        {
            // Remove with out both reads and drops the entry, so the overlays are applied once; a
            // destroyed pipe loses its entry without anything applied.
            if (!pendingOverlays.Remove(lc, out List<RefOverlayInfo> infos) || lc == null)
                return;

            // All overlays, including inactive ones, in hierarchy order, which serves as the
            // fallback order.
            List<OverlayLine> overlays = lc.GetComponentsInChildren<OverlayLine>(true).ToList();
            for (int i = 0; i < infos.Count; i++)
            {
                RefOverlayInfo info = infos[i];
                if (info == null)
                    continue;

                // A saved overlay is matched first by its ReferenceScript's object name.
                OverlayLine overlay = overlays.FirstOrDefault(o =>
                {
                    ReferenceScript r = o.GetComponentInChildren<ReferenceScript>(true);
                    return r != null && r.gameObject.name == info.name;
                });
                // Failing a name match, it goes to the overlay at the same position: the third
                // saved info goes to the third overlay.
                if (overlay == null && i < overlays.Count)
                    overlay = overlays[i];
                if (overlay == null)
                    continue;

                ReferenceScript rs = overlay.GetComponentInChildren<ReferenceScript>(true);
                if (rs != null)
                    ApplyReferenceOverlay(overlay, rs, info);
            }
        }

        private static void ApplyReferenceOverlay(OverlayLine overlay, ReferenceScript rs, RefOverlayInfo info)
        {
            // The position is always restored, while the scale is restored only when it is
            // non-zero.
            overlay.transform.localPosition = info.refobjposition;
            if (info.refobjscale != Vector3.zero)
                overlay.transform.localScale = info.refobjscale;

            // The values are applied and the references refreshed without an undo step, then the
            // prev* fields are set so later edits compare against the loaded values.
            rs.Size = info.size;
            rs.Material = info.material;
            rs.Length = info.length;
            rs.UpdateReferences(liveUpdateUndoAction: false);
            rs.prevSize = info.size;
            rs.prevMaterial = info.material;
            rs.prevLength = info.length;

            // The reference box is placed only when the saved isNew text is not "True"; otherwise
            // it keeps its current placement.
            if (rs.ReferenceBox != null && info.isNew != "True")
            {
                rs.ReferenceBox.transform.localPosition = info.reftextpos;
                if (info.reftextscale != Vector3.zero)
                    rs.ReferenceBox.transform.localScale = info.reftextscale;
            }

            if (rs.PipeReference != null)
            {
                TMP_Text text = rs.PipeReference.textComponent;
                ApplyTextStyle(text, info.reftextsize, info.isbold, info.isitalic, info.isunderline);
                // A text alpha of 0 or less becomes fully opaque here, unlike the chamber labels'
                // SetAlpha, which keeps the text's own alpha.
                if (text != null)
                    text.color = FromHex(info.textcolor, info.textalpha > 0f ? info.textalpha : 1f, text.color);

                // The highlight Image is enabled to match the saved flag, and it is recoloured
                // only when on.
                Image highlight = rs.PipeReference.GetComponent<Image>();
                if (highlight != null)
                {
                    highlight.enabled = info.ishighlight;
                    if (info.ishighlight)
                        highlight.color = FromHex(info.highlightcol, info.highlightopacity, highlight.color);
                }

                // Captured after the style is applied, so the loaded style becomes the baseline.
                rs.CaptureStyleBaseline();
            }

            // The rect is resized last, once text and style are final.
            rs.ResizeRectTransform(forceRebuild: false);
        }

        /// <summary>Line geometry waits from here until FinaliseBatchLoad, when every chamber exists.</summary>
        public void BeginBatchLoad()
        {
            // Clearing here drops anything queued by an earlier batch load that was left
            // unfinished.
            isBatchLoading = true;
            pendingLines.Clear();
            pendingOverlays.Clear();
        }

        /// <summary>
        /// Ends a batch load: puts blind nodes back on their lanes, rebuilds each loaded line once
        /// (with its arrows and overlays), restores their reference overlays, then refreshes every
        /// chamber's reference label.
        /// </summary>
        public IEnumerator FinaliseBatchLoad()
        {
            // New objects get their Start before their geometry is built.
            yield return null;

            // Destroyed pipes and repeated entries are removed so each pipe is drawn once.
            List<lineController> lines = pendingLines.Where(l => l != null).Distinct().ToList();

            // Blind nodes go back onto their lanes (worked out from the chambers, not the drawn
            // line) before any line is drawn through them.
            foreach (lineController lc in lines)
                lc.RestoreBlindPointVisualPositions();
            // Every blind node is restored before any pipe is drawn, which is why the two loops
            // run separately.
            foreach (lineController lc in lines)
                lc.RebuildGeometryNow(true, true, true);

            // Overlays are laid out at the end of the rebuild frame.
            yield return null;

            // Overlays of the drawn pipes are applied, and the clear below drops entries for pipes
            // no longer present.
            foreach (lineController lc in lines)
                ApplyPendingOverlays(lc);
            pendingOverlays.Clear();
            pendingLines.Clear();

            // After the pipes are drawn, every active chamber's reference label is resized and its
            // leader redrawn.
            if (SaveManager != null && SaveManager.DotParent != null)
            {
                foreach (ChamberProperties cp in SaveManager.DotParent.GetComponentsInChildren<ChamberProperties>())
                {
                    if (cp.textProperties == null)
                        continue;
                    cp.textProperties.ResizeRectTransform(false);
                    cp.textProperties.UpdateReferenceLeader();
                }
            }

            // Cleared only here, so until this coroutine finishes, InstantiateLineFromInfo keeps
            // queuing pipes.
            isBatchLoading = false;
        }

        #endregion

        #region Environment

        public GameObject InstantiateShapeFromInfo(ShapeInfo info, string kind)
        {
            if (info == null || SaveManager == null)
                return null;

            // A non-empty kind wins over the saved identifier; both are lower-cased, so "Circle"
            // picks the circle prefab.
            string id = !string.IsNullOrEmpty(kind) ? kind.ToLowerInvariant() : (info.shapeIdentifier ?? "").ToLowerInvariant();
            // Any identifier other than "circle", including an empty one, builds a square.
            bool circle = id == "circle";
            GameObject go = Spawn(circle ? SaveManager.CirclePrefab : SaveManager.SquarePrefab,
                circle ? SaveManager.CircleParent : SaveManager.SquareParent, info.name);
            if (go == null)
                return null;

            ShapeScript shape = go.GetComponent<ShapeScript>();
            // Position, rotation and size are applied even when the shape lacks ShapeScript.
            ApplyRect(go, info.position, info.size, info.rotation);
            if (shape != null)
            {
                shape.code = string.IsNullOrEmpty(info.code) ? shape.code : info.code;
                // The identifier is normalised to exactly "circle" or "square".
                shape.shapeIdentifier = circle ? "circle" : "square";
                shape.sortingOrder = info.sortingOrder;
                // Opacities are invariant text defaulting to 1.
                shape.SetInfil(info.InfilColour, ParseFloat(info.InfilOpacity, 1f));
                shape.SetOutline(info.isoutline, info.outlineColour, ParseFloat(info.outlineOpacity, 1f), info.outlineWeight);
                // Keeps new shapes from being drawn below restored ones.
                ReserveSortingOrder(info.sortingOrder);
            }
            return go;
        }

        /// <summary>
        /// A road when the name is one of the road pieces (or names a road), foliage otherwise: the
        /// foliage sprite is found by name among SaveManager's bush and tree sprites.
        /// </summary>
        public GameObject InstantiateAssetFromInfo(AssetInfo info)
        {
            if (info == null || SaveManager == null)
                return null;

            // "(Clone)" is stripped so live names match prefab and sprite names.
            string name = (info.name ?? "").Replace("(Clone)", "").Trim();
            // Foliage is checked first, so a sprite name containing "Road" still builds foliage.
            bool isFoliage = (SaveManager.BushSprite != null && SaveManager.BushSprite.name == name) ||
                             (SaveManager.TreeSprite != null && SaveManager.TreeSprite.name == name);
            // Roads are picked by exact prefab name only when the name is not foliage.
            GameObject roadPrefab = isFoliage ? null : RoadPrefabs.FirstOrDefault(p => p != null && p.name == name);

            // A name with no exact prefab but containing "Road" in any case still goes to
            // InstantiateRoad, which falls back by shape; RoadTool's style swap relies on this for
            // styled names.
            if (roadPrefab != null || (!isFoliage && name.IndexOf("Road", StringComparison.OrdinalIgnoreCase) >= 0))
                return InstantiateRoad(info, name, roadPrefab);

            // Every other name, including unknown ones, is built as foliage.
            GameObject go = Spawn(SaveManager.AssetPrefab, SaveManager.FoliageParent, name);
            if (go == null)
                return null;

            ApplyRect(go, info.pos, info.size, info.rotation);
            Image image = go.GetComponent<Image>();
            if (image != null)
            {
                // The tree sprite is used only on an exact name match, so an unmatched name gets
                // the bush sprite.
                Sprite sprite = SaveManager.TreeSprite != null && SaveManager.TreeSprite.name == name
                    ? SaveManager.TreeSprite
                    : SaveManager.BushSprite;
                if (sprite != null)
                    image.sprite = sprite;
            }

            ShapeScript shape = go.GetComponent<ShapeScript>();
            if (shape != null)
            {
                // An empty saved code keeps the prefab's code.
                shape.code = string.IsNullOrEmpty(info.code) ? shape.code : info.code;
                // Foliage shares the shape component, tagged with the asset identifier.
                shape.shapeIdentifier = ShapeScript.AssetIdentifier;
                shape.sortingOrder = info.sortingOrder;
                ReserveSortingOrder(info.sortingOrder);
            }
            return go;
        }

        private GameObject InstantiateRoad(AssetInfo info, string name, GameObject prefab)
        {
            // With no exact prefab, the first prefab with the same shape is used: "Road_bend_90_T"
            // can take whichever "Road_bend_90" piece comes first in RoadPrefabs; with none, Spawn
            // logs and gives null.
            if (prefab == null)
            {
                // A road piece with no prefab of its own name takes its shape's default piece.
                string shapeName = RoadScript.ShapeName(name);
                prefab = RoadPrefabs.FirstOrDefault(p => p != null && RoadScript.ShapeName(p.name) == shapeName);
            }

            // The spawned road keeps the requested name, so its style suffix stays even when a
            // fallback prefab was used.
            GameObject go = Spawn(prefab, SaveManager.RoadParent, name);
            if (go == null)
                return null;

            // The size is applied before SetEnclosed, whose refresh fits the enclosure to this
            // size.
            ApplyRect(go, info.pos, info.size, info.rotation);
            RoadScript road = go.GetComponent<RoadScript>();
            if (road != null)
            {
                // An empty saved code keeps the code the road gets in its own Awake.
                road.code = string.IsNullOrEmpty(info.code) ? road.code : info.code;
                // The style is taken from the name's suffix, not from the prefab.
                road.style = RoadScript.StyleFromName(name);
                // Called with record false, so building a road adds no undo step.
                road.SetEnclosed(info.enclosed, false);
            }
            return go;
        }

        public GameObject InstantiateTextBoxFromInfo(TextBoxInfo info)
        {
            if (info == null || SaveManager == null)
                return null;

            // Spawned without a name, so the prefab's clone name stays.
            GameObject go = Spawn(SaveManager.TextBoxPrefab, SaveManager.TextBoxParent, null);
            if (go == null)
                return null;

            // The rect is applied first; ApplyInfo then sets the rest of the saved state.
            ApplyRect(go, info.position, info.size, info.rotation);
            TextBoxScript textBox = go.GetComponent<TextBoxScript>();
            if (textBox != null)
                textBox.ApplyInfo(info);
            return go;
        }

        public GameObject InstantiateLineShapeFromInfo(LineShapeInfo info)
        {
            if (info == null || SaveManager == null)
                return null;

            GameObject go = Spawn(SaveManager.LineBasePrefab, SaveManager.LineShapeParent, info.name);
            if (go == null)
                return null;

            LineDrawController line = go.GetComponent<LineDrawController>();
            if (line == null)
                return go;

            // An empty saved code keeps the prefab's code.
            line.code = string.IsNullOrEmpty(info.code) ? line.code : info.code;
            line.islooped = info.islooped;
            line.splineMode = info.isSpline;
            line.sortingOrder = info.sortingOrder;
            line.SetLineType(info.linetype);
            // An opacity of 0 or less becomes 1, and a weight of 0 or less keeps the prefab's
            // weight.
            line.SetColour(info.hexcol, info.opacity > 0f ? info.opacity : 1f);
            if (info.weight > 0f)
                line.SetWeight(info.weight);

            if (info.points != null)
            {
                // Points are added in saved order, each from LinePointPrefab with its curve flag.
                foreach (PointInfo point in info.points)
                    line.AddPoint(SaveManager.LinePointPrefab, point.position, point.isCurvePoint);
            }
            // Redrawn once, after all points exist.
            line.Redraw();
            ReserveSortingOrder(info.sortingOrder);
            return go;
        }

        public string SavePlotToJson(LineGenerator lg, MeshClickHandler md)
        {
            if (lg == null)
                return null;

            List<PlotPointInfo> points = new List<PlotPointInfo>();
            // Null points are skipped; the curve flag comes from LinePointScript and is false
            // without it.
            foreach (GameObject point in lg.Points)
            {
                if (point == null)
                    continue;
                LinePointScript lp = point.GetComponent<LinePointScript>();
                points.Add(new PlotPointInfo(point.transform.localPosition, lp != null && lp.IsCurvePoint));
            }

            Color outline = lg.OutlineColour;
            // With no mesh handler the infill is saved as clear, with alpha 0.
            Color infil = md != null ? md.color : Color.clear;

            // Colours are saved as hex with their alphas as invariant text; a null outline type
            // saves an empty array.
            PlotInfo info = new PlotInfo(
                lg.code,
                lg.gameObject.name,
                lg.transform.localPosition,
                lg.transform.rotation.eulerAngles,
                points,
                lg.islocked,
                lg.isOutline,
                ToHex(outline),
                FloatToString(outline.a),
                ToHex(infil),
                FloatToString(infil.a),
                lg.outlineType != null ? lg.outlineType.ToArray() : new string[0],
                lg.outlineThickness,
                lg.sortingOrder,
                md != null && md.hatchEnabled);

            return JsonUtility.ToJson(info);
        }

        public GameObject InstantiatePlotFromInfo(PlotInfo info)
        {
            if (info == null || SaveManager == null)
                return null;

            GameObject go = Spawn(SaveManager.PlotBasePrefab, SaveManager.PlotParent, info.name);
            if (go == null)
                return null;

            // Unlike ApplyRect, the saved position is used as is, z included.
            go.transform.localPosition = info.PlotPos;
            go.transform.rotation = Quaternion.Euler(info.PlotRotation);

            LineGenerator lg = go.GetComponent<LineGenerator>();
            MeshClickHandler md = go.GetComponent<MeshClickHandler>();
            if (lg == null)
                return go;

            // An empty saved code keeps the prefab's code.
            lg.code = string.IsNullOrEmpty(info.code) ? lg.code : info.code;
            lg.islocked = info.islocked;
            lg.sortingOrder = info.sortingOrder;
            // Copied into a new list, so the plot does not share the info's array; a null type
            // gives an empty list.
            lg.outlineType = info.outlineType != null ? new List<string>(info.outlineType) : new List<string>();
            // The outline opacity defaults to 1, while the infill opacity below defaults to 0.5.
            lg.SetOutline(info.isOutline, info.OutlineColour, ParseFloat(info.OutlineOpacity, 1f), info.outlineThickness);
            if (md != null)
            {
                md.color = FromHex(info.InfilColour, ParseFloat(info.InfilOpacity, 0.5f), md.color);
                md.hatchEnabled = info.hatchEnabled;
            }

            // Points are added in saved order, and the plot is redrawn once after the last.
            if (info.points != null)
            {
                foreach (PlotPointInfo point in info.points)
                    lg.AddPoint(SaveManager.PointPrefab, point.position, point.isCurvePoint);
            }
            lg.Redraw();
            ReserveSortingOrder(info.sortingOrder);
            return go;
        }

        public string SaveSiteBoundaryToJson(SiteBoundaryController controller)
        {
            if (controller == null)
                return null;

            // Null points are dropped, and only local positions are kept.
            List<Vector3> points = controller.Points.Where(p => p != null).Select(p => p.transform.localPosition).ToList();
            SiteBoundaryInfo info = new SiteBoundaryInfo(controller.gameObject.name, controller.code, points, controller.sortingOrder);
            return JsonUtility.ToJson(info);
        }

        public GameObject InstantiateSiteBoundaryFromInfo(SiteBoundaryInfo info)
        {
            if (info == null || SaveManager == null)
                return null;

            GameObject go = Spawn(SaveManager.SiteBoundaryBasePrefab, SaveManager.SiteBoundaryParent, info.name);
            if (go == null)
                return null;

            SiteBoundaryController controller = go.GetComponent<SiteBoundaryController>();
            if (controller == null)
                return go;

            // An empty saved code keeps the prefab's code.
            controller.code = string.IsNullOrEmpty(info.code) ? controller.code : info.code;
            controller.sortingOrder = info.sortingOrder;
            if (info.points != null)
            {
                // Points are added in saved order, then the boundary is redrawn once.
                foreach (Vector3 point in info.points)
                    controller.AddPoint(SaveManager.SiteBoundaryPointPrefab, point);
            }
            controller.Redraw();
            ReserveSortingOrder(info.sortingOrder);
            return go;
        }

        public GameObject InstantiateInsertedImageFromInfo(InsertedImageInfo info)
        {
            // Unlike other kinds, a missing parent also stops the build.
            if (info == null || SaveManager == null || SaveManager.InsertedImageParent == null)
                return null;

            GameObject go = Spawn(SaveManager.InsertedImagePrefab, SaveManager.InsertedImageParent, null);
            if (go == null)
                return null;

            InsertedImageScript image = go.GetComponent<InsertedImageScript>();
            // The image restores its own saved state, texture included.
            if (image != null)
                image.LoadFromSaveInfo(info);
            return go;
        }

        #endregion

        #region Dimensions and labels

        public string SaveDimensionToJson(DimensionScript dimension)
        {
            if (dimension == null)
                return null;

            List<PosSizeinfo> data = new List<PosSizeinfo>();
            // Each direct child is saved, bracket or text, in hierarchy order.
            foreach (Transform child in dimension.transform)
            {
                RectTransform rect = child.GetComponent<RectTransform>();
                TMP_InputField input = child.GetComponentInChildren<TMP_InputField>(true);
                TMP_Text label = input == null ? child.GetComponentInChildren<TMP_Text>(true) : null;
                // An input field's text is preferred, then the first text component, then an empty
                // string.
                string text = input != null ? input.text : label != null ? label.text : "";

                // The size is zero when the child has no RectTransform; the rotation is local.
                data.Add(new PosSizeinfo(
                    child.name,
                    text,
                    child.localPosition,
                    rect != null ? (Vector3)rect.sizeDelta : Vector3.zero,
                    child.localEulerAngles));
            }

            DimensionInfo info = new DimensionInfo(
                dimension.gameObject.name,
                dimension.transform.localPosition,
                data,
                dimension.fontsize,
                dimension.GetAnchorData(),
                dimension.code);

            return JsonUtility.ToJson(info);
        }

        /// <summary>
        /// Builds a dimension under DimensionParent: one bracket per saved bracket child and the
        /// measurement text from TextPrefab_Dim (children whose name holds "Text").
        /// </summary>
        public GameObject InstantiateDimensionFromInfo(DimensionInfo info)
        {
            if (info == null || SaveManager == null)
                return null;

            // Built as a new object rather than from a prefab; an empty name becomes "Dimension".
            GameObject go = new GameObject(string.IsNullOrEmpty(info.name) ? "Dimension" : info.name, typeof(RectTransform));
            // Parented without keeping world position, so the saved local position below applies
            // directly.
            go.transform.SetParent(SaveManager.DimensionParent, false);
            go.transform.localPosition = info.Position;

            DimensionScript dimension = go.AddComponent<DimensionScript>();
            // An empty saved code keeps the code the new component gives itself.
            dimension.code = string.IsNullOrEmpty(info.code) ? dimension.code : info.code;
            dimension.fontsize = info.fontsize;

            if (info.Dimdata != null)
            {
                foreach (PosSizeinfo part in info.Dimdata)
                {
                    // A name containing "Text" in any case gets the text prefab, so "DimText" is
                    // text and "Bracket_L" is a bracket.
                    bool isText = part.name != null && part.name.IndexOf("Text", StringComparison.OrdinalIgnoreCase) >= 0;
                    GameObject child = Spawn(isText ? SaveManager.TextPrefab_Dim : SaveManager.BracketPrefab, go.transform, part.name);
                    if (child == null)
                        continue;

                    // ApplyRect sets world rotation, so zero is passed here and the saved local
                    // rotation is set on the next line.
                    ApplyRect(child, part.position, part.size, Vector3.zero);
                    child.transform.localRotation = Quaternion.Euler(part.rotation);
                    // Text children get their saved text, and every other child is recorded as a
                    // bracket.
                    if (isText)
                        dimension.SetText(child, part.textinput);
                    else
                        dimension.Brackets.Add(child.transform);
                }
            }

            // Anchors are set after all children exist, and Refresh comes last.
            dimension.SetAnchorData(info.anchorData);
            dimension.Refresh();
            return go;
        }

        public string SaveLabelToJson(LabelController label)
        {
            // The label serialises its own info; null gives null.
            return label != null ? JsonUtility.ToJson(label.GetLabelInfo()) : null;
        }

        public GameObject InstantiateLabelFromInfo(LabelInfo info)
        {
            if (info == null || SaveManager == null)
                return null;

            GameObject go = Spawn(SaveManager.LabelPrefab, SaveManager.LabelParent, null);
            if (go == null)
                return null;

            LabelController label = go.GetComponent<LabelController>();
            // The label applies its own saved state.
            if (label != null)
                label.ApplyLabelInfo(info);
            return go;
        }

        #endregion
    }
}
