/*
 * Records each editing step on a drainage drawing as an ActionRecord that holds an action type, an
 * object tag and a JSON payload, and replays those records backwards or forwards on request.
 * AddAction pushes onto undoList and empties redoList. Undo and Redo move the newest record
 * between the two lists and pass it, through dictionaries built in Awake, to a handler for its
 * tag, which switches on the action type. Records that share a non-empty groupId, taken from
 * BeginActionGroup or passed in, are replayed together as one step. Handlers parse the payload
 * with JsonUtility, find live objects by their code under the SaveManager parents, and rebuild
 * objects through SaveBuildManager; some write a fresher snapshot back into the record being
 * replayed. Several handlers defer work by a frame with coroutines so that objects passed to
 * Destroy are gone before later lookups run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using DataModels;
using SaveBuildManagerNamespace;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// The ActionManager class keeps track of all undo/redo actions in the drainage design environment.
/// It uses an undo stack and a redo stack, storing ActionRecords for each user action. By handling inverse
/// operations, we restore or reapply object states as needed when the user presses “Undo” or “Redo.”
/// This includes:
///
/// 1) Chamber Actions:
///    - Create, Delete, Connect, Move, Rotate, Edit, Reference
/// 2) Line Actions:
///    - Create, Delete, Reference (style/position), Edit
/// 3) ChamberRef or Line Reference Moves:
///    - Moving reference text
/// 4) Shape Actions: Square, Circle, Create/Delete/Edit
/// 5) Plot Actions: Create/Delete/Edit
/// 6) LineShape Actions: Create/Delete/Edit
/// 7) SiteBoundary Actions: Create/Delete/Edit
/// 8) Foliage (Asset) Actions
/// 9) Text Box Actions
///
/// Whenever a new action is recorded, the redo stack is cleared, ensuring consistent editing flow.
/// </summary>
public class ActionManager : MonoBehaviour
{
    #region Main Variables

    /// <summary>
    /// Singleton-like instance accessible by other scripts, e.g. ActionManager.Instance.
    /// This gives easy access to undo/redo functions from anywhere in the scene.
    /// </summary>
    public static ActionManager Instance { get; private set; }

    /// <summary>
    /// Supplies the parent transforms that every lookup searches (DotParent, LineParent, PlotParent
    /// and the rest) and the inserted-image prefab. It must be set before any record is replayed,
    /// because nearly every handler reads it directly.
    /// </summary>
    [Tooltip("Reference to SaveManager for instantiation/deletion")]
    public SaveManager saveManager;
    /// <summary>
    /// Used as a stack with the newest record at the end; Undo, DiscardLatestActionGroup and
    /// GroupPreviousChamberReferenceAction all work from the last element.
    /// </summary>
    [Tooltip("Stack of actions available to undo")]
    public List<ActionRecord> undoList = new List<ActionRecord>();
    /// <summary>
    /// Also a stack with the newest record at the end. Within this class only UndoSingleRecord adds
    /// to it, and AddAction, ClearHistory and DiscardLatestActionGroup empty it.
    /// </summary>
    [Tooltip("Stack of actions available to redo")]
    public List<ActionRecord> redoList = new List<ActionRecord>();
    public static bool suppressDeleteRecording = false;
    public InterfaceManager interfaceManager;
    /// <summary>
    /// Looked up once in Start. Text-box undo and redo close it or hand it the rebuilt input field,
    /// and skip that step when no editor was found.
    /// </summary>
    TextEditor textEditor;
    /// <summary>
    /// Found in Start and asked to bind itself; Instance has already been set in Awake by that
    /// point.
    /// </summary>
    private UndoRedoButtonScript undoRedoHandler;
    #endregion

    #region ActionRecord Class + Helper Classes

    /// <summary>
    /// ActionRecord defines a single action, storing references to what type of object was changed,
    /// the action type (Create, Delete, Edit, etc.), and serialized data needed to revert or reapply.
    /// </summary>
    [Serializable]
    public class ActionRecord
    {
        /// <summary>
        /// Label for the record. Dispatch reads only objectCode, actionType and jsonData, so the
        /// name matters only to AddAction's log message and to any code that displays history.
        /// </summary>
        public string actionName;
        public ActionType actionType;
        /// <summary>
        /// Its shape depends on tag and type, for example a RunAwareDotPayload for a chamber Create
        /// or Delete, or an EditPayload for most Edit records. Some handlers overwrite it during
        /// replay with a fresh snapshot of the object.
        /// </summary>
        public string jsonData;
        /// <summary>
        /// Key into undoHandlers and redoHandlers. With a null or unmapped tag, ExecuteUndo and
        /// ExecuteRedo do nothing, but the record still moves between the lists.
        /// </summary>
        public string objectTag;

        /// <summary>
        /// Consecutive records at the top of a list that share one non-empty value are undone or
        /// redone by a single call. Null or empty means the record stands alone.
        /// </summary>
        public string groupId;
    }
    /// <summary>
    /// Snapshot of a line split by an inserted chamber: the chamber, the line before the split, the
    /// two lines after it, and the run container that holds them, so the container can be rebuilt
    /// if it has gone. Undo destroys the two halves and the chamber and rebuilds the original line;
    /// redo does the reverse.
    /// </summary>
    [Serializable]
    public class InsertNodeSplitPayload
    {
        public string insertedDotJson;
        public string originalLineBeforeJson;
        public string leftLineAfterJson;
        public string rightLineAfterJson;
        public string runContainerName;
        public DrainPlan.SewerType runType;
        public Vector3 runContainerLocalPosition;
    }

    /// <summary>
    /// Chamber snapshot used by chamber Create and Delete. The three line lists run in parallel:
    /// lineRunNames[i] and lineRunTypes[i] belong to the line in lineJsons[i]. CreateDotFromJson
    /// reads all three with the same index, so they must stay the same length.
    /// </summary>
    [Serializable]
    public class RunAwareDotPayload
    {
        public string dotJson;
        /// <summary>
        /// Local position of the first captured line's run container. It is applied to every run
        /// container that has to be recreated, whichever line that container is for.
        /// </summary>
        public Vector3 runContainerLocalPosition;

        public List<string> lineJsons = new List<string>();
        public List<string> lineRunNames = new List<string>();
        public List<DrainPlan.SewerType> lineRunTypes = new List<DrainPlan.SewerType>();
    }

    /// <summary>
    /// Chamber-with-lines payload in which the single-line lineJson property maps onto the first
    /// entry of lineJsons, so single-line and multi-line data read the same way.
    /// </summary>
    [Serializable]
    public class DotWithLinePayload
    {
        public string dotJson;

        // Backward compatibility for old saved undo records
        public string lineJson
        {
            // Returns the first stored line, or an empty string rather than null when the list is
            // empty.
            get
            {
                if (lineJsons.Count > 0)
                    return lineJsons[0];

                return "";
            }
            // Replaces the whole list with the one value; a null or empty value leaves the list
            // empty.
            set
            {
                if (_lineJsons == null)
                    _lineJsons = new List<string>();

                _lineJsons.Clear();

                if (!string.IsNullOrEmpty(value))
                    _lineJsons.Add(value);
            }
        }

        // Allows old JSON to still deserialize if it only has lineJson
        public List<string> _lineJsons;

        // New multi-line support
        public List<string> lineJsons
        {
            // JsonUtility serializes public fields and ignores properties, so _lineJsons is what
            // is actually stored. This getter creates the list on first access, so callers never
            // see null even when the JSON lacked the field.
            get
            {
                if (_lineJsons == null)
                    _lineJsons = new List<string>();

                return _lineJsons;
            }
        }
    }
    /// <summary>
    /// Records a chamber inserted into an existing line at position insertIndex. restoredLineJson
    /// is filled in during undo when removing the chamber leaves the line with fewer than two dots
    /// and the line is destroyed, so that redo can rebuild it.
    /// </summary>
    [Serializable]
    public class LineAttachPayload
    {
        public string attachLineCode;
        public string dotCode;
        public int insertIndex;     // index inside line.dots
        public string restoredLineJson; // optional: only used when undoing attach-to-empty-line delete
    }

    /// <summary>
    /// dotCodes and dotWasMain run in parallel: dotWasMain[i] tells whether chamber dotCodes[i] had
    /// this line as its main line. UndoDeleteLineSegment treats a missing entry as false.
    /// </summary>
    [Serializable]
    public class LineDeletePayload
    {
        public string lineJson;

        public List<string> dotCodes = new List<string>();
        public List<bool> dotWasMain = new List<bool>();

        public string runContainerName;
        public Vector3 runContainerLocalPosition;
        public DrainPlan.SewerType runType;
    }

    /// <summary>
    /// All six lists are indexed by the same chamber position. A blind logical position is applied
    /// only where usesBlindLogicalPosition[i] is true. A move payload whose JSON contains the key
    /// objectCodes is read in this form; any other is read as a single-chamber MovePayload.
    /// </summary>
    [Serializable]
    public class MultiMovePayload
    {
        public List<string> objectCodes = new List<string>();
        public List<Vector3> prevPositions = new List<Vector3>();
        public List<Vector3> newPositions = new List<Vector3>();
        public List<Vector3> prevBlindLogicalPositions = new List<Vector3>();
        public List<Vector3> newBlindLogicalPositions = new List<Vector3>();
        public List<bool> usesBlindLogicalPosition = new List<bool>();
    }
    /// <summary>
    /// Old and new size, material and length strings for one named reference on a line; the line
    /// Reference coroutines apply one set or the other.
    /// </summary>
    [Serializable]
    public class lineReferencePayload
    {
        public string objectCode;
        public string referenceName;
        public string prevSize;
        public string prevMaterial;
        public string prevLength;
        public string newSize;
        public string newMaterial;
        public string newLength;
    }
    /// <summary>
    /// Chamber edit snapshot that carries the same parallel line lists as RunAwareDotPayload. Its
    /// JSON is recognised by the key oldDotJson. Undo and redo both rebuild the lines from this one
    /// lineJsons snapshot; only the chamber differs between directions.
    /// </summary>
    [Serializable]
    public class RunAwareEditPayload
    {
        public string oldDotJson;
        public string newDotJson;
        public Vector3 runContainerLocalPosition;
        public List<string> lineJsons = new List<string>();
        public List<string> lineRunNames = new List<string>();
        public List<DrainPlan.SewerType> lineRunTypes = new List<DrainPlan.SewerType>();
    }
    /// <summary>
    /// For reverting or reapplying changes in an object's state using old/new JSON representations.
    /// Used by many action types that need previous vs. new data.
    /// </summary>
    [Serializable]
    public class EditPayload
    {
        /// <summary>
        /// Each string holds the nested JSON of the object's own info type, such as PlotInfo,
        /// ShapeInfo or TextBoxInfo, and the handler parses it a second time.
        /// </summary>
        public string oldData;
        public string newData;
    }

    /// <summary>
    /// Holds position changes for line references; we store the old and new localPosition
    /// so we can revert or redo precisely.
    /// </summary>
    [Serializable]
    public class MovePayload
    {
        public string objectCode;  // references the chamber code
        public string referenceName; // references the line
        /// <summary>
        /// Local positions. Depending on the handler they are applied to the chamber node, to the
        /// chamber or its Aco root, to a chamber's ReferenceText, or to a line reference's
        /// ReferenceBox.
        /// </summary>
        public Vector3 prevPosition;
        public Vector3 newPosition;
    }

    /// <summary>
    /// Holds one float per state, which is passed unchanged to SetRotationPreserveReference.
    /// </summary>
    [Serializable]
    public class RotatePayload
    {
        public string objectCode;
        public float prevRotation;
        public float newRotation;
    }

    /// <summary>
    /// For text box edits: capturing the objectCode, plus old/new strings.
    /// </summary>
    [Serializable]
    public class TextPayload
    {
        public string objectCode;
        public string prevText;
        public string newText;
        /// <summary>
        /// For chamber text this is "Reference" or "IL"; any other value makes the chamber
        /// reference handlers log a warning and stop. The TextBox reference handlers do not read
        /// it.
        /// </summary>
        public string fieldType;
    }

    /// <summary>
    /// For style changes in references: stores objectCode, referenceName,
    /// plus old/new fonts, colors, and highlight states.
    /// </summary>
    [Serializable]
    public class TextStylePayload
    {
        public string objectCode;
        public string referenceName;
        /// <summary>
        /// The chamber style handlers pick the Reference field when this is "Reference" and the IL
        /// field for any other value. The line style handlers ignore it and match on referenceName
        /// instead.
        /// </summary>
        public string fieldType;
        public FontStyles prevFontStyles;
        public FontStyles newFontStyles;
        public float prevFontSize;
        public float newFontSize;
        public Color prevFontColor;
        public Color newFontColor;
        public Color prevHighlightColor;
        public Color newHighlightColor;
        public bool prevHighlightEnabled;
        public bool newHighlightEnabled;
    }

    /// <summary>
    /// ActionType enumerates each type of action we can record and undo/redo.
    /// This helps route calls to the correct "undo/redo" functions.
    /// </summary>
    [Serializable]
    public enum ActionType
    {
        Create,     // Creating a new object (Chamber/Line/etc.).
        Delete,     // Removing an object.
        Connect,    // Connecting a Chamber to a Line.
        Move,       // Moving an object’s position.
        Rotate,     // Rotating an object (Chambers, Text, etc.).
        Edit,       // Editing an object’s properties (IDs, fonts, colors, etc.).
        Reference   // Adjusting or toggling text references.
    }

    /// <summary>
    /// A static helper used for searching each parent for a matching object by code.
    /// </summary>
    public static class FindHelper
    {
        /// <summary>
        /// Searches the whole subtree of parent and returns the GameObject of the first component
        /// that matches, or null. Called without an includeInactive argument,
        /// GetComponentsInChildren skips inactive objects, so hidden objects are not found here;
        /// FindLineByCode and FindInsertedImage pass true instead.
        /// </summary>
        public static GameObject Find<T>(Transform parent, Func<T, bool> predicate) where T : Component
        {
            return parent
                .GetComponentsInChildren<T>()
                .FirstOrDefault(predicate)?
                .gameObject;
        }
    }

    #endregion

    #region Unity Lifecycle & Keyboard Shortcuts

    /// <summary>
    /// Sets Instance and builds the handler dictionaries in Awake, which runs before any Start in
    /// the loaded scene. That lets other scripts record actions from their own Start. A second
    /// ActionManager would replace Instance.
    /// </summary>
    private void Awake()
    {
        // Initialize singleton instance
        Instance = this;
        SetupHandlers();

    }
    /// <summary>
    /// Looks up collaborators once. Any of them may stay null, and the code that uses each one
    /// checks for that.
    /// </summary>
    private void Start()
    {
        interfaceManager = FindFirstObjectByType<InterfaceManager>();
        textEditor = FindFirstObjectByType<TextEditor>();

        undoRedoHandler = FindFirstObjectByType<UndoRedoButtonScript>();
        if (undoRedoHandler != null)
            undoRedoHandler.TryBind();

    }

    /// <summary>
    /// Shortcuts work only when an InterfaceManager was found and its edit-mode panel is hidden.
    /// Undo and Redo called from code check only the panel, so they still run when no
    /// InterfaceManager exists.
    /// </summary>
    void Update()
    {
        // Handle Undo/Redo keyboard shortcuts for Mac (Cmd+Z, Cmd+Y) and other platforms (Ctrl+Z, Ctrl+Y).
        if (interfaceManager != null && !interfaceManager.editModeUI.gameObject.activeSelf)
        {
            bool modifier;
            // The Mac player and Mac editor use the Command keys; every other platform uses
            // Control. Z undoes and Y redoes, and both can fire in the same frame if both keys go
            // down together.
            if (Application.platform == RuntimePlatform.OSXEditor || Application.platform == RuntimePlatform.OSXPlayer)
            {
                modifier = UnityEngine.Input.GetKey(KeyCode.LeftCommand) || UnityEngine.Input.GetKey(KeyCode.RightCommand);
                if (modifier && UnityEngine.Input.GetKeyDown(KeyCode.Z) && CanUndo) Undo();
                if (modifier && UnityEngine.Input.GetKeyDown(KeyCode.Y) && CanRedo) Redo();
            }
            else
            {
                modifier = UnityEngine.Input.GetKey(KeyCode.LeftControl) || UnityEngine.Input.GetKey(KeyCode.RightControl);
                if (modifier && UnityEngine.Input.GetKeyDown(KeyCode.Z) && CanUndo) Undo();
                if (modifier && UnityEngine.Input.GetKeyDown(KeyCode.Y) && CanRedo) Redo();
            }
        }
    }
    /// <summary>
    /// Static, so it can be called without an instance. It runs after every Undo, Redo and
    /// successful group discard, clearing the UI selection, the pan and drag flags and the cursor,
    /// so no drag that was in progress keeps holding an object that replay may have replaced.
    /// </summary>
    public static void Reset()
    {
        // Clear any selected UI/GameObject
        if (EventSystem.current != null)
        {
            EventSystem.current.SetSelectedGameObject(null);
        }

        // Reset panning and dragging flags via PanScript
        var pan = UnityEngine.Object.FindFirstObjectByType<PanScript>();
        if (pan != null)
        {
            pan.isDragging = false;
            pan.isObjectDragging = false;
            pan.isPanning = false;
            pan.InteractingObj = null;
        }

        var cursor = UnityEngine.Object.FindFirstObjectByType<CursorManager>();
        if (cursor != null)
        {
            cursor.Default();
        }

    }

    #endregion

    #region Stack Push/Pop Helpers + Redo Clearing
    /// <summary>
    /// Raised after AddAction, ClearHistory, Undo, Redo, and any DiscardLatestActionGroup call that
    /// removed records. Listeners are given no arguments and read CanUndo and CanRedo themselves.
    /// </summary>
    public event Action OnHistoryChanged;

    void InvokeHistoryUpdate()
    {
        OnHistoryChanged?.Invoke();
    }
    /// <summary>
    /// Unless groupId is passed, the record joins the group opened by BeginActionGroup, so calls
    /// made inside an open group need not pass one. OnHistoryChanged fires once per call.
    /// </summary>
    public void AddAction(string name, ActionType type, string data = null, string objectTag = null, string groupId = null)
    {
        // Logs an error for a chamber Move whose payload contains dotJson, which is the shape of a
        // chamber Create or Delete payload. The record is stored anyway, and HandleChamberUndo and
        // HandleChamberRedo replay it as a delete when it also contains lineJsons.
        if (objectTag == "Chamber" &&
            type == ActionType.Move &&
            !string.IsNullOrWhiteSpace(data) &&
            data.Contains("\"dotJson\""))
        {
            Debug.LogError("[AddAction BUG] Delete-style payload recorded as Move. Name: " + name + " | Data: " + data);
        }

        string finalGroupId = !string.IsNullOrEmpty(groupId) ? groupId : activeGroupId;

        undoList.Add(new ActionRecord
        {
            actionName = name,
            actionType = type,
            jsonData = data,
            objectTag = objectTag,
            groupId = finalGroupId
        });

        redoList.Clear();
        InvokeHistoryUpdate();
    }
    /// <summary>Empties both lists, as a newly opened drawing starts with no history.</summary>
    public void ClearHistory()
    {
        undoList.Clear();
        redoList.Clear();
        InvokeHistoryUpdate();
    }
    public bool CanUndo => undoList.Count > 0;
    public bool CanRedo => redoList.Count > 0;
    /// <summary>
    /// True between BeginActionGroup and EndActionGroup.
    /// </summary>
    public bool HasActiveActionGroup => !string.IsNullOrEmpty(activeGroupId);
    /// <summary>
    /// Reads the top record's groupId, undoes that record, then keeps undoing while the new top
    /// shares the id. Example: with undoList ending D(null), A(g1), B(g1), C(g1), one call undoes
    /// C, then B, then A, and leaves D on top.
    /// </summary>
    public void Undo()
    {
        if (!CanUndo) return;
        if (interfaceManager != null && interfaceManager.editModeUI.gameObject.activeSelf) return;

        // Read before the pop, because UndoSingleRecord removes the record this value comes from.
        string groupToUndo = undoList[undoList.Count - 1].groupId;

        UndoSingleRecord();

        if (!string.IsNullOrEmpty(groupToUndo))
        {
            // A null or empty group never enters this loop, so only one record is undone. Records
            // from another group stop the loop even when they sit directly below.
            while (undoList.Count > 0 && undoList[undoList.Count - 1].groupId == groupToUndo)
            {
                UndoSingleRecord();
            }
        }

        // Listeners and Reset run once, after the whole group has been replayed.
        InvokeHistoryUpdate();
        Reset();
    }
    /// <summary>
    /// Moves the record onto redoList before its handler runs. A handler that rewrites the top of
    /// redoList, such as RemoveDotFromJson or UndoAttachToChamber, is therefore editing this very
    /// record.
    /// </summary>
    private void UndoSingleRecord()
    {
        if (undoList.Count == 0) return;

        int lastIndex = undoList.Count - 1;
        ActionRecord r = undoList[lastIndex];

        undoList.RemoveAt(lastIndex);
        redoList.Add(r);

        ExecuteUndo(r);
    }

    /// <summary>
    /// Mirror of Undo that works from the top of redoList. Grouped records come back in the reverse
    /// of the order they were undone, which is the order in which they were first recorded.
    /// </summary>
    public void Redo()
    {
        if (!CanRedo) return;
        if (interfaceManager != null && interfaceManager.editModeUI.gameObject.activeSelf) return;

        string groupToRedo = redoList[redoList.Count - 1].groupId;

        RedoSingleRecord();

        if (!string.IsNullOrEmpty(groupToRedo))
        {
            while (redoList.Count > 0 && redoList[redoList.Count - 1].groupId == groupToRedo)
            {
                RedoSingleRecord();
            }
        }

        InvokeHistoryUpdate();
        Reset();
    }
    /// <summary>
    /// Puts the record back on undoList before its handler runs, so RemoveDotFromJson, called with
    /// updateRedoRecord false, finds this record on top of undoList and stores its fresh snapshot
    /// there.
    /// </summary>
    private void RedoSingleRecord()
    {
        if (redoList.Count == 0) return;

        int lastIndex = redoList.Count - 1;
        ActionRecord r = redoList[lastIndex];

        redoList.RemoveAt(lastIndex);
        undoList.Add(r);

        ExecuteRedo(r);
    }
    #endregion


    #region Handler Dictionaries
    /// <summary>
    /// Group that AddAction gives to records added without an explicit groupId; null while no group
    /// is open.
    /// </summary>
    private string activeGroupId = null;
    /// <summary>
    /// With no id given, generates a GUID in the "N" format (32 hex digits, no dashes). Returns the
    /// id so the caller can later pass it to DiscardLatestActionGroup. Groups do not nest: a second
    /// call replaces the open id.
    /// </summary>
    public string BeginActionGroup(string groupId = null)
    {
        activeGroupId = string.IsNullOrEmpty(groupId) ? Guid.NewGuid().ToString("N") : groupId;
        return activeGroupId;
    }

    /// <summary>
    /// Only closes the group; records already added keep their id.
    /// </summary>
    public void EndActionGroup()
    {
        activeGroupId = null;
    }
    /// <summary>
    /// If the top record is a chamber Reference record for chamberCode, gives it a new group id and
    /// returns that id. The caller can then add further records under the same id, so the earlier
    /// text change and the later actions undo together. In any other case it returns null and
    /// changes nothing.
    /// </summary>
    public string GroupPreviousChamberReferenceAction(string chamberCode)
    {
        if (undoList == null || undoList.Count == 0)
            return null;

        ActionRecord lastRecord = undoList[undoList.Count - 1];
        if (lastRecord == null)
            return null;

        if (lastRecord.objectTag != "Chamber" ||
            lastRecord.actionType != ActionType.Reference ||
            string.IsNullOrWhiteSpace(lastRecord.jsonData))
        {
            return null;
        }

        // The payload is parsed only to read objectCode; a Reference record for another chamber is
        // left ungrouped.
        TextPayload payload = JsonUtility.FromJson<TextPayload>(lastRecord.jsonData);
        if (payload == null || payload.objectCode != chamberCode)
            return null;

        string groupId = Guid.NewGuid().ToString("N");
        // Overwrites any group the record already had, which separates it from that group.
        lastRecord.groupId = groupId;

        return groupId;
    }

    /// <summary>
    /// Removes the run of records at the top of undoList that carry groupId, undoing each one when
    /// executeUndo is true. They are not put on redoList, so they cannot be redone. Returns false
    /// for an empty id or when the top record belongs to a different group.
    /// </summary>
    public bool DiscardLatestActionGroup(string groupId, bool executeUndo = true)
    {
        if (string.IsNullOrEmpty(groupId) || undoList == null || undoList.Count == 0)
            return false;

        bool removedAny = false;

        while (undoList.Count > 0)
        {
            ActionRecord r = undoList[undoList.Count - 1];
            if (r == null || r.groupId != groupId)
                break;

            undoList.RemoveAt(undoList.Count - 1);

            // With executeUndo false the records are dropped and the scene is left as it is.
            if (executeUndo)
                ExecuteUndo(r);

            removedAny = true;
        }

        if (removedAny)
        {
            redoList.Clear();
            InvokeHistoryUpdate();
            Reset();
        }

        return removedAny;
    }
    /// <summary>
    /// Both dictionaries are keyed by ActionRecord.objectTag and list the same tags, so each tag
    /// can be replayed in both directions.
    /// </summary>
    private Dictionary<string, UndoHandler> undoHandlers;
    private Dictionary<string, RedoHandler> redoHandlers;
    private delegate void UndoHandler(ActionRecord record);
    private delegate void RedoHandler(ActionRecord record);
    /// <summary>
    /// Flattening the undo/redo logic by objectTag. On Awake, we map each objectTag 
    /// (e.g. "Chamber", "Line", etc.) to its corresponding handler methods.
    /// </summary>
    private void SetupHandlers()
    {
        // 1) Undo knows how to revert an action for a given objectTag
        undoHandlers = new Dictionary<string, UndoHandler>
        {
            { "Chamber",    HandleChamberUndo    },
            { "ChamberNode", HandleNodeUndo },
            { "Aco",        HandleChamberUndo    },
            { "Line",       HandleLineUndo       },
            { "LineRef",    HandleLineRefUndo    },
            { "ChamberRef", HandleChamberRefUndo },
            { "Plot",       HandlePlotUndo       },
            { "LineShape",  HandleLineShapeUndo  },
            { "SiteBoundary",HandleSiteBoundaryUndo },
            { "Shape",      HandleShapeUndo      },
            { "TextBox",    HandleTextBoxUndo    },
            { "Asset",      HandleAssetUndo      },
            { "Road",       HandleRoadUndo       },
            { "Label",      HandleLabelUndo      },
            { "Dimension",    HandleDimensionUndo  },
            { "InsertedImage", HandleInsertedImageUndo }
        };

        // 2) Redo knows how to reapply an action for a given objectTag
        redoHandlers = new Dictionary<string, RedoHandler>
        {
            { "Chamber",    HandleChamberRedo    },
            { "ChamberNode", HandleNodeRedo },
            { "Aco",        HandleChamberRedo    },
            { "Line",       HandleLineRedo       },
            { "LineRef",    HandleLineRefRedo    },
            { "ChamberRef", HandleChamberRefRedo },
            { "Plot",       HandlePlotRedo       },
            { "LineShape",  HandleLineShapeRedo  },
            { "SiteBoundary",HandleSiteBoundaryRedo },
            { "Shape",      HandleShapeRedo      },
            { "TextBox",    HandleTextBoxRedo    },
            { "Asset",      HandleAssetRedo      },
            { "Road",       HandleRoadRedo       },
            { "Label",      HandleLabelRedo      },
            { "Dimension",  HandleDimensionRedo  },
            { "InsertedImage", HandleInsertedImageRedo }
        };

    }
    #endregion

    #region Undo / Redo Dispatchers
    /// <summary>
    /// Process-wide store that removes duplicate base64 image strings by keying them on a content
    /// hash, so a caller can keep the short returned id in place of the image text. Entries stay
    /// until Clear is called, whether or not any record still uses them.
    /// </summary>
    public static class ImageUndoCache
    {
        /// <summary>
        /// Static, so it outlives any one ActionManager. ClearHistory does not touch it.
        /// </summary>
        private static readonly Dictionary<string, string> images = new Dictionary<string, string>();

        /// <summary>
        /// Returns an empty string for null or empty input. Equal content always gives the same id,
        /// and storing it again keeps the first copy.
        /// </summary>
        public static string Store(string base64)
        {
            if (string.IsNullOrEmpty(base64))
                return "";

            string id = GetHash(base64);

            if (!images.ContainsKey(id))
                images[id] = base64;

            return id;
        }

        /// <summary>
        /// Returns an empty string both for an empty id and for an unknown one, and logs a warning
        /// only for the unknown one.
        /// </summary>
        public static string Get(string id)
        {
            if (string.IsNullOrEmpty(id))
                return "";

            if (images.TryGetValue(id, out string base64))
                return base64;

            Debug.LogWarning($"[ImageUndoCache] Missing image data for ID '{id}'.");
            return "";
        }

        public static void Clear()
        {
            images.Clear();
        }

        /// <summary>
        /// SHA-256 of the UTF-8 bytes. BitConverter writes the 32 bytes as dash-separated uppercase
        /// hex pairs, so removing the dashes leaves 64 characters.
        /// </summary>
        private static string GetHash(string value)
        {
            using (SHA256 sha256 = SHA256.Create())
            {
                byte[] bytes = Encoding.UTF8.GetBytes(value);
                byte[] hash = sha256.ComputeHash(bytes);
                return BitConverter.ToString(hash).Replace("-", "");
            }
        }
    }
    /// <summary>
    /// Called by Undo() whenever an ActionRecord is popped from the undo stack.
    /// We find the handler by objectTag and invoke it.
    /// </summary>
    private void ExecuteUndo(ActionRecord r)
    {
        // A record with a null tag, or a tag that is not in the dictionary, is skipped without a
        // message; the caller has already moved it to redoList.
        if (r.objectTag == null) return;
        if (undoHandlers.TryGetValue(r.objectTag, out var handler))
            handler(r);
    }

    /// <summary>
    /// Called by Redo() whenever an ActionRecord is popped from the redo stack.
    /// </summary>
    private void ExecuteRedo(ActionRecord r)
    {
        if (r.objectTag == null) return;
        if (redoHandlers.TryGetValue(r.objectTag, out var handler))
            handler(r);
    }

    #endregion

    #region Chamber Features (Undo/Redo + Helpers)

    /// <summary>
    /// Shared by the Chamber and Aco tags.
    /// </summary>
    private void HandleChamberUndo(ActionRecord r)
    {
        // A Move record with a delete-style payload ("dotJson" plus "lineJsons") is treated as a
        // Delete, here and in redo. Without this, UndoChamberMove would parse it as a move and find
        // no objectCode.
        if (IsDeletePayloadMove(r))
        {
            Debug.LogWarning("[Undo][Chamber] Move action contained delete payload. Routing as Delete undo instead.");
            CreateDotFromJson(r.jsonData);
            return;
        }

        switch (r.actionType)
        {
            // Passing true makes RemoveDotFromJson store its fresh snapshot in the record that was
            // just moved to redoList, so redoing this Create later rebuilds the chamber as it was
            // when it was removed, not as it was first created.
            case ActionType.Create: RemoveDotFromJson(r.jsonData, true); break;
            case ActionType.Delete: CreateDotFromJson(r.jsonData); break;
            case ActionType.Connect: UndoAttachToChamber(r.jsonData); break;
            case ActionType.Move: UndoChamberMove(r.jsonData); break;
            case ActionType.Rotate: UndoRotateChamber(r.jsonData); break;
            case ActionType.Reference: UndoChamberReference(r.jsonData); break;
            case ActionType.Edit: UndoChamberEdit(r.jsonData); break;
        }
    }
    /// <summary>
    /// Tests the raw JSON text for both keys rather than parsing it. A payload with dotJson but no
    /// lineJsons is not caught here and goes through the normal Move case.
    /// </summary>
    private static bool IsDeletePayloadMove(ActionRecord r) =>
        r.actionType == ActionType.Move &&
        !string.IsNullOrWhiteSpace(r.jsonData) &&
        r.jsonData.Contains("\"dotJson\"") &&
        r.jsonData.Contains("\"lineJsons\"");

    private void HandleChamberRedo(ActionRecord r)
    {
        // The redo of a delete payload recorded as Move deletes the recreated chamber again.
        if (IsDeletePayloadMove(r))
        {
            RemoveDotFromJson(r.jsonData, false);
            return;
        }

        switch (r.actionType)
        {
            case ActionType.Create: CreateDotFromJson(r.jsonData); break;
            // Passing false stores the fresh snapshot in the record that is back on top of
            // undoList, so the next undo of this Delete rebuilds the latest state.
            case ActionType.Delete: RemoveDotFromJson(r.jsonData, false); break;
            case ActionType.Connect: RedoAttachToChamber(r.jsonData); break;
            case ActionType.Move: RedoChamberMove(r.jsonData); break;
            case ActionType.Rotate: RedoRotateChamber(r.jsonData); break;
            case ActionType.Reference: RedoChamberReference(r.jsonData); break;
            case ActionType.Edit: RedoChamberEdit(r.jsonData); break;
        }
    }

    /// <summary>
    /// Only Move and Edit are handled for chamber reference text; any other action type is ignored.
    /// </summary>
    private void HandleChamberRefUndo(ActionRecord r)
    {
        switch (r.actionType)
        {
            case ActionType.Move: UndoChamberRefMove(r.jsonData); break;
            case ActionType.Edit: UndoChamberRefStyle(r.jsonData); break;
        }
    }
    private void HandleChamberRefRedo(ActionRecord r)
    {
        switch (r.actionType)
        {
            case ActionType.Move: RedoChamberRefMove(r.jsonData); break;
            case ActionType.Edit: RedoChamberRefStyle(r.jsonData); break;
        }
    }
    /// <summary>
    /// Undo logic for "Move" on a dedicated chamber node.
    /// Restores the node's localPosition to prevPosition, then refreshes all connected lines.
    /// </summary>
    private void HandleNodeUndo(ActionRecord r)
    {
        if (r.actionType == ActionType.Move)
            UndoNodeMove(r.jsonData);
    }

    /// <summary>
    /// Redo logic for "Move" on a dedicated chamber node.
    /// Restores the node's localPosition to newPosition, then refreshes all connected lines.
    /// </summary>
    private void HandleNodeRedo(ActionRecord r)
    {
        if (r.actionType == ActionType.Move)
            RedoNodeMove(r.jsonData);
    }

    /// <summary>
    /// RemoveDotFromJson is a reversing function. In our context, removing a chamber
    /// requires reapplying the JSON to fully restore/delete it, plus optionally recalculating
    /// data for the inverse operation. 
    /// 
    /// Because "create" is the inverse of "delete," we have to pass in the same JSON payload
    /// (so the object can be properly recreated if the user undoes or re-applies).
    /// </summary>
    private void RemoveDotFromJson(string wrapperJson, bool updateRedoRecord)
    {
        // Only the chamber code is taken from the incoming payload. Everything else is replaced
        // below with a snapshot of the chamber as it stands now, so changes made since the record
        // was written survive a later rebuild.
        RunAwareDotPayload payload =
            JsonUtility.FromJson<RunAwareDotPayload>(wrapperJson);

        DotInfo info =
            JsonUtility.FromJson<DotInfo>(payload.dotJson);

        ChamberProperties cp = FindChamberByCode(info.code);
        // If the chamber is already gone, nothing is removed and no record is rewritten.
        if (cp == null)
            return;

        payload.dotJson =
            SaveBuildManager.Instance.SaveDotToJson(cp.gameObject, false);

        payload.lineJsons.Clear();
        payload.lineRunNames.Clear();
        payload.lineRunTypes.Clear();

        var linesSnapshot = cp.LineControllers.ToList();

        foreach (var line in linesSnapshot)
        {
            if (line == null)
                continue;

            // A line is captured when it lists this chamber among its dots, or when it has two
            // dots or fewer even if this chamber is not one of them. Example: [A, this, B] is
            // captured; [A, B, C], found only in this chamber's LineControllers, is skipped; [A,
            // B] is captured.
            bool linkedToThisChamber = line.dots.Contains(cp);
            bool isStandalonePlaceholder = line.dots.Count <= 2;

            if (!linkedToThisChamber && !isStandalonePlaceholder)
                continue;

            // The chamber's own sewerType is stored as the run type of every captured line.
            AddLineSnapshotUnique(payload, line, cp.sewerType);
        }

        // Only the first captured line's run container position is kept. It is reused for every
        // container recreated on undo.
        if (payload.lineRunNames.Count > 0)
        {
            GameObject runGO = GameObject.Find(payload.lineRunNames[0]);
            if (runGO != null)
                payload.runContainerLocalPosition = runGO.transform.localPosition;
        }

        // This assignment changes only the local parameter; the new text reaches the history only
        // through the list write-back at the end of the method.
        wrapperJson = JsonUtility.ToJson(payload);

        // The snapshot above is taken before DeleteChamber runs, so it reflects the chamber and
        // its lines as they were just before removal.
        cp.DeleteChamber(false);

        // A chamber inside an Aco takes the whole Aco object with it.
        var root = GetChamberRoot(cp);
        if (root != null)
            Destroy(root);

        // Undo calls this with true after the record has moved to redoList; redo calls it with
        // false after it has moved back to undoList. In both cases the top of that list is the
        // record being replayed, and it now holds the fresh snapshot.
        if (updateRedoRecord && redoList.Count > 0)
            redoList[redoList.Count - 1].jsonData = wrapperJson;
        else if (!updateRedoRecord && undoList.Count > 0)
            undoList[undoList.Count - 1].jsonData = wrapperJson;
    }
    /// <summary>
    /// Adds one entry to each of the three parallel lists, or none at all. Lines with no code, and
    /// lines already captured, are skipped, which keeps the lists aligned.
    /// </summary>
    private void AddLineSnapshotUnique(RunAwareDotPayload payload, lineController line, DrainPlan.SewerType sewerTypeForRun)
    {
        if (line == null)
            return;

        string lineCode = line.code;
        if (string.IsNullOrEmpty(lineCode))
            return;

        // Prevent duplicate snapshots for the same line.
        for (int i = 0; i < payload.lineJsons.Count; i++)
        {
            DataModels.LineInfo info =
                JsonUtility.FromJson<DataModels.LineInfo>(payload.lineJsons[i]);

            if (info != null && info.code == lineCode)
                return;
        }

        payload.lineJsons.Add(
            SaveBuildManager.Instance.SaveLineToJson(line)
        );

        // The run container is the line's direct parent, and its name is what CreateDotFromJson
        // searches for on restore.
        Transform runParent = line.transform.parent;
        payload.lineRunNames.Add(
            runParent != null ? runParent.name : string.Empty
        );

        payload.lineRunTypes.Add(sewerTypeForRun);
    }

    /// <summary>
    /// CreateDotFromJson is the "undo" path for deleting a dot. It instantiates a fresh object from
    /// JSON data, re-registering the chamber code and parameters in the environment. 
    /// 
    /// Because the chamber might be connected to lines, we also rebuild those lines
    /// from the line snapshots stored in the payload.
    /// </summary>
    private void CreateDotFromJson(string wrapperJson)
    {
        RunAwareDotPayload payload =
            JsonUtility.FromJson<RunAwareDotPayload>(wrapperJson);

        DotInfo info =
            JsonUtility.FromJson<DotInfo>(payload.dotJson);

        // The chamber is built first, so RepairLineDotBindings can find it by code while each line
        // is rebuilt.
        GameObject chamberGO =
            SaveBuildManager.Instance.InstantiateDotFromInfo(info, false, true);

        ChamberProperties chamberProp =
            chamberGO.GetComponent<ChamberProperties>();

        for (int i = 0; i < payload.lineJsons.Count; i++)
        {
            string lineJson = payload.lineJsons[i];
            if (string.IsNullOrEmpty(lineJson))
                continue;

            DataModels.LineInfo lineInfo =
                JsonUtility.FromJson<DataModels.LineInfo>(lineJson);

            if (lineInfo == null || string.IsNullOrEmpty(lineInfo.code))
                continue;

            // A live line with the same code is taken down first, so the scene never holds two
            // lines with one code and no chamber list keeps pointing at the stale copy.
            lineController existingLine = FindLineByCode(lineInfo.code);

            if (existingLine != null)
                RemoveLineInstanceForRestore(existingLine);

            GameObject newLineGO =
                SaveBuildManager.Instance.InstantiateLineFromInfo(
                    lineInfo,
                    true,
                    true,
                    true
                );
            
            lineController restoredLine =
                newLineGO.GetComponent<lineController>();

            // Replaces the dot list that InstantiateLineFromInfo produced with chambers looked up
            // by code, which reconnects the restored line to the new chamber and to its other
            // chambers.
            RepairLineDotBindings(restoredLine, lineInfo);

            // Reads the parallel lists with the same index as lineJsons, relying on
            // AddLineSnapshotUnique having kept them the same length.
            string runName = payload.lineRunNames[i];
            DrainPlan.SewerType runType = payload.lineRunTypes[i];

            // GameObject.Find matches by name among active objects anywhere in the scene, so the
            // line joins any active object with that run name; if none exists, a new container is
            // made under LineParent.
            GameObject runGO = GameObject.Find(runName);

            if (runGO == null)
                runGO = CreateRunContainer(runName, runType, payload.runContainerLocalPosition);

            newLineGO.transform.SetParent(runGO.transform, false);
            // Set after reparenting with worldPositionStays false, so lineobjpos is taken relative
            // to the run container.
            newLineGO.transform.localPosition = lineInfo.lineobjpos;
        }

        // Main-line assignment waits one frame so that the Destroy calls above, which complete at
        // the end of the frame, have removed the old objects before chambers are scanned.
        StartCoroutine(ResolvePrimaryLinesNextFrame());
    }
    /// <summary>
    /// Runs over every active chamber under DotParent, not only the ones touched. For each it
    /// removes null and duplicate entries from LineControllers and then sets the main line.
    /// </summary>
    private IEnumerator ResolvePrimaryLinesNextFrame()
    {
        yield return null;

        ChamberProperties[] chambers = saveManager.DotParent.GetComponentsInChildren<ChamberProperties>();

        foreach (var cp in chambers)
        {
            if (cp == null)
                continue;

            // Destroyed lines compare equal to null in Unity, so this filter also drops lines
            // destroyed during the previous frame.
            if (cp.LineControllers == null)
                cp.LineControllers = new List<lineController>();
            else
                cp.LineControllers = cp.LineControllers.Where(l => l != null).Distinct().ToList();

            // A blind chamber takes its main line from linecode and its blind line from
            // blindlinecode by code lookup, and both are added to LineControllers. A code that
            // matches no line leaves line null. Other chambers choose their main line through
            // SetPrimaryLine.
            if (cp.ChamberBlind)
            {
                cp.line = null;

                if (!string.IsNullOrEmpty(cp.linecode))
                {
                    lineController core = FindLineByCode(cp.linecode);

                    if (core != null)
                    {
                        cp.line = core;

                        if (!cp.LineControllers.Contains(core))
                            cp.LineControllers.Add(core);
                    }
                }

                if (!string.IsNullOrEmpty(cp.blindlinecode))
                {
                    lineController blind = FindLineByCode(cp.blindlinecode);

                    if (blind != null && !cp.LineControllers.Contains(blind))
                        cp.LineControllers.Add(blind);
                }
            }
            else
            {
                cp.SetPrimaryLine();
            }
        }
    }

    /// <summary>
    /// Makes an empty GameObject with the given name under LineParent, at the stored local
    /// position.
    /// </summary>
    private GameObject CreateRunContainer(
        string name,
        DrainPlan.SewerType type,
        Vector3 localPosition)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(saveManager.LineParent, false);
        go.transform.localPosition = localPosition;
        return go;
    }
    /// <summary>
    /// GetComponentInParent checks the chamber itself before its ancestors. A chamber inside an Aco
    /// resolves to the Aco object, so the whole unit is destroyed; any other chamber resolves to
    /// itself.
    /// </summary>
    private GameObject GetChamberRoot(ChamberProperties cp)
    {
        if (cp == null)
            return null;

        AcoScript aco = cp.GetComponentInParent<AcoScript>();
        if (aco != null)
            return aco.gameObject;

        return cp.gameObject;
    }

    /// <summary>
    /// Rebuilds lc.dots in the order of info.dotCodes, adds the line back to each chamber's
    /// LineControllers, and sets chamber.line where the chamber's linecode names this line. Missing
    /// chambers are skipped with a warning, so the line can end up with fewer dots than the
    /// snapshot.
    /// </summary>
    private void RepairLineDotBindings(lineController lc, DataModels.LineInfo info)
    {
        if (lc == null || info == null || info.dotCodes == null)
            return;

        lc.dots.Clear();

        foreach (var code in info.dotCodes)
        {
            var chamber = FindChamberByCode(code);

            if (chamber == null)
            {
                Debug.LogWarning($"[Undo/Redo] Missing chamber '{code}' for line '{lc.code}'");
                continue;
            }

            lc.dots.Add(chamber);

            if (!chamber.LineControllers.Contains(lc))
                chamber.LineControllers.Add(lc);

            // Set main line if this chamber is the main line anchor
            if (chamber.linecode == lc.code)
                chamber.line = lc;
        }

        // Re-index dots
        for (int i = 0; i < lc.dots.Count; i++)
        {
            // index becomes the chamber's position on this line. A chamber on several lines keeps
            // the value from whichever line was repaired last.
            if (lc.dots[i] != null)
                lc.dots[i].index = i;
        }
        
        // Build the actual helper LineRenderer limb first.
        lc.RebuildGeometryNow(false, false);

        // Then place blind helper points using positions/bridges stored in ChamberProperties,
        // not from the now-empty LineRenderer geometry.
        if (!lc.blindline)
            lc.RestoreBlindPointVisualPositions();

        // Final clean refresh after blind-point local positions are set.
        lc.RebuildGeometryNow(true,true);
        
    }
    /// <summary>
    /// Takes the chamber back out of the line. If fewer than two dots remain, the line is
    /// snapshotted and destroyed, and the snapshot is written into the record on top of redoList,
    /// which is this record because UndoSingleRecord moved it there first.
    /// </summary>
    private void UndoAttachToChamber(string json)
    {
        var payload = JsonUtility.FromJson<LineAttachPayload>(json);

        lineController lineCtrl = FindLineByCode(payload.attachLineCode);
        ChamberProperties cp = FindChamberByCode(payload.dotCode);

        // If either the line or the chamber is missing, nothing changes, though the record has
        // still moved to redoList.
        if (lineCtrl == null || cp == null)
        {
            Debug.LogWarning($"[Undo][Attach] Could not find line '{payload.attachLineCode}' or chamber '{payload.dotCode}'");
            return;
        }

        // Remove chamber from the line
        if (lineCtrl.dots.Contains(cp))
            lineCtrl.RemoveDot(cp);

        // Detect if the line is now empty (i.e., delete-created temp line)
        if (lineCtrl.dots.Count < 2)
        {
            // Store its snapshot for redo (so we can recreate it later)
            payload.restoredLineJson = SaveBuildManager.Instance.SaveLineToJson(lineCtrl);

            // Destroy it
            Destroy(lineCtrl.gameObject);

            // Update the CURRENT redo record (top of stack)
            if (redoList.Count > 0)
            {
                var record = redoList[redoList.Count - 1];
                record.jsonData = JsonUtility.ToJson(payload);
            }
        }
        else
        {
            // Normal attach undo behavior
            lineCtrl.RebuildGeometryNow(true, true);
        }
    }
    /// <summary>
    /// Reuses the line if it still exists. Only when it is gone is it rebuilt from
    /// restoredLineJson, which exists only if the earlier undo destroyed it.
    /// </summary>
    private void RedoAttachToChamber(string json)
    {
        LineAttachPayload payload = JsonUtility.FromJson<LineAttachPayload>(json);

        // Fetch the correct line
        lineController lineCtrl = FindLineByCode(payload.attachLineCode);

        if (lineCtrl == null)
        {
            // Line does not exist: recreate line from saved snapshot
            if (!string.IsNullOrEmpty(payload.restoredLineJson))
            {
                DataModels.LineInfo restoredLineInfo =
                    JsonUtility.FromJson<DataModels.LineInfo>(payload.restoredLineJson);

                // Built with flags different from the other restore paths and not reparented here,
                // so it stays where InstantiateLineFromInfo places it.
                lineCtrl = SaveBuildManager.Instance.InstantiateLineFromInfo(
                    restoredLineInfo, false, false, true
                ).GetComponent<lineController>();
            }
        }

        ChamberProperties cp = FindChamberByCode(payload.dotCode);

        if (lineCtrl == null || cp == null)
        {
            Debug.LogWarning($"[Redo][Attach] Could not find line '{payload.attachLineCode}' " +
                             $"or chamber '{payload.dotCode}'");
            return;
        }

        // Insert the chamber at the exact index
        InsertDotIntoLine(lineCtrl, cp, payload.insertIndex);
    }
    /// <summary>
    /// A chamber already on the line is left in place with a warning. The index is clamped to the
    /// range 0 to dots.Count, so a stale index appends. Example: with 3 dots, insertIndex 7 becomes
    /// 3 and the chamber goes last, while -1 becomes 0.
    /// </summary>
    private void InsertDotIntoLine(lineController lc, ChamberProperties cp, int indexOnLine)
    {
        if (lc == null || cp == null)
            return;

        // Avoid duplicate insertions
        if (lc.dots.Contains(cp))
        {
            Debug.LogWarning($"[Helper] Chamber {cp.code} already exists in line {lc.code}.");
            return;
        }

        // Clamp index
        indexOnLine = Mathf.Clamp(indexOnLine, 0, lc.dots.Count);

        lc.InsertDot(indexOnLine, cp);

        // Assign main-line if this line is the chamber's main line
        if (cp.linecode == lc.code)
            cp.line = lc;

        lc.RebuildGeometryNow(true, true);
    }

    /// <summary>
    /// Searches every active ChamberProperties under DotParent and returns the first whose code
    /// matches, or null.
    /// </summary>
    public ChamberProperties FindChamberByCode(string code)
    {
        return saveManager.DotParent
                 .GetComponentsInChildren<ChamberProperties>()
                 .FirstOrDefault(c => c.code == code);
    }

    /// <summary>
    /// Walks each direct child of LineParent and searches its subtree, inactive lines included,
    /// returning the first line with the code. A line placed directly under LineParent is found as
    /// well, because GetComponentsInChildren includes the object it is called on.
    /// </summary>
    public lineController FindLineByCode(string code)
    {
        // Ignore null/empty code
        if (string.IsNullOrEmpty(code)) return null;

        if (saveManager == null)
        {
            Debug.LogWarning("Save Manager is null!");
            return null;
        }

        foreach (Transform run in saveManager.LineParent.transform)
        {
            if (run == null || run.gameObject == null || run.Equals(null))
                continue;

            lineController line = run
                .GetComponentsInChildren<lineController>(true)
                .FirstOrDefault(l => l.code == code);

            if (line != null)
                return line;
        }

        return null;
    }
    
    #endregion
    // undo/redo for node moves
    private void UndoNodeMove(string json)
    {
        // Restores the local position of the chamber's node child rather than the chamber itself,
        // then hard-rebuilds every connected line.
        var payload = JsonUtility.FromJson<MovePayload>(json);
        if (payload == null || string.IsNullOrEmpty(payload.objectCode)) return;

        var chamber = FindChamberByCode(payload.objectCode);
        if (chamber == null)
        {
            Debug.LogWarning($"[Undo][NodeMove] Chamber '{payload.objectCode}' not found.");
            return;
        }

        var nodeTransform = chamber.node.GetComponent<Transform>();
        if (nodeTransform == null)
        {
            Debug.LogWarning($"[Undo][NodeMove] Node transform not found for chamber '{payload.objectCode}'.");
            return;
        }

        nodeTransform.localPosition = payload.prevPosition;
        chamber.NotifyConnectedLineGeometry(forceHardRebuild: true);
    }

    /// <summary>
    /// Same as UndoNodeMove, but applies newPosition.
    /// </summary>
    private void RedoNodeMove(string json)
    {
        var payload = JsonUtility.FromJson<MovePayload>(json);
        if (payload == null || string.IsNullOrEmpty(payload.objectCode)) return;

        var chamber = FindChamberByCode(payload.objectCode);
        if (chamber == null)
        {
            Debug.LogWarning($"[Redo][NodeMove] Chamber '{payload.objectCode}' not found.");
            return;
        }

        var nodeTransform = chamber.node.GetComponent<Transform>();
        if (nodeTransform == null)
        {
            Debug.LogWarning($"[Undo][NodeMove] Node transform not found for chamber '{payload.objectCode}'.");
            return;
        }

        nodeTransform.localPosition = payload.newPosition;
        chamber.NotifyConnectedLineGeometry(forceHardRebuild: true);
    }

    #region Line Features (Undo/Redo + Helpers)
    /// <summary>
    /// A line Create is undone with the routine that redoes a delete, and a Delete with the routine
    /// that undoes one; both read a LineDeletePayload. An Edit on a line always means an
    /// inserted-node split.
    /// </summary>
    private void HandleLineUndo(ActionRecord r)
    {
        switch (r.actionType)
        {
            case ActionType.Create:
                RedoDeleteLineSegment(r.jsonData);
                break;

            case ActionType.Delete:
                UndoDeleteLineSegment(r.jsonData);
                break;

            case ActionType.Reference:
                UndoLineReference(r.jsonData);
                break;

            case ActionType.Edit:
                UndoInsertNodeSplit(r.jsonData);
                break;
        }
    }

    private void HandleLineRedo(ActionRecord r)
    {
        switch (r.actionType)
        {
            case ActionType.Create:
                UndoDeleteLineSegment(r.jsonData);
                break;

            case ActionType.Delete:
                RedoDeleteLineSegment(r.jsonData);
                break;

            case ActionType.Reference:
                RedoLineReference(r.jsonData);
                break;

            case ActionType.Edit:
                RedoInsertNodeSplit(r.jsonData);
                break;
        }
    }
    private void HandleLineRefUndo(ActionRecord r)
    {
        switch (r.actionType)
        {
            case ActionType.Move: UndoLineRefMove(r.jsonData); break;
            case ActionType.Edit: UndoLineRefStyle(r.jsonData); break;

        }
    }
    private void HandleLineRefRedo(ActionRecord r)
    {
        switch (r.actionType)
        {
            case ActionType.Move: RedoLineRefMove(r.jsonData); break;
            case ActionType.Edit: RedoLineRefStyle(r.jsonData); break;
        }
    }
    /// <summary>
    /// Chooses the payload shape by searching the raw JSON for the key oldDotJson. Run-aware edits
    /// rebuild the chamber and its lines one frame later; plain EditPayload edits replace only the
    /// chamber, at once.
    /// </summary>
    private void UndoChamberEdit(string json)
    {
        if (string.IsNullOrEmpty(json))
            return;

        // Run-aware edit path
        if (json.Contains("\"oldDotJson\""))
        {
            var runPayload = JsonUtility.FromJson<RunAwareEditPayload>(json);
            if (runPayload == null)
                return;
            
            // true selects the old state as the one to rebuild.
            StartCoroutine(RestoreRunAwareEditNextFrame(runPayload, true));
            return;
        }

        // Legacy chamber-only edit path
        var legacyWrapper = JsonUtility.FromJson<EditPayload>(json);
        var oldInfo = JsonUtility.FromJson<DotInfo>(legacyWrapper.oldData);
        if (oldInfo == null)
            return;

        // The current chamber is removed before the old one is built, because both carry the same
        // code and FindChamberByCode returns only the first match.
        RemoveExistingChamberByCodeImmediate(oldInfo.code);
        SaveBuildManager.Instance.InstantiateDotFromInfo(oldInfo, true, true);
    }

    /// <summary>
    /// Same routing as UndoChamberEdit, rebuilding the new state.
    /// </summary>
    private void RedoChamberEdit(string json)
    {
        if (string.IsNullOrEmpty(json))
            return;

        // Run-aware edit path
        if (json.Contains("\"oldDotJson\""))
        {
            var runPayload = JsonUtility.FromJson<RunAwareEditPayload>(json);
            if (runPayload == null)
                return;

            StartCoroutine(RestoreRunAwareEditNextFrame(runPayload, false));
            return;
        }

        // Legacy chamber-only edit path
        var legacyWrapper = JsonUtility.FromJson<EditPayload>(json);
        var newInfo = JsonUtility.FromJson<DotInfo>(legacyWrapper.newData);
        if (newInfo == null)
            return;

        RemoveExistingChamberByCodeImmediate(newInfo.code);
        SaveBuildManager.Instance.InstantiateDotFromInfo(newInfo, true, true);
    }
    /// <summary>
    /// The root is unparented and deactivated before Destroy, so searches under DotParent stop
    /// returning it at once, even though Destroy completes only at the end of the frame.
    /// </summary>
    private void RemoveExistingChamberByCodeImmediate(string code)
    {
        if (string.IsNullOrEmpty(code))
            return;

        var cp = FindChamberByCode(code);
        if (cp == null)
            return;

        cp.DeleteChamber(false);

        GameObject root = GetChamberRoot(cp);
        if (root != null)
        {
            root.transform.SetParent(null, false);
            root.SetActive(false);
            Destroy(root);
        }
    }
    /// <summary>
    /// Removes the state being left: for undo (useOld true) the chamber described by newDotJson,
    /// for redo the one from oldDotJson, together with every live line named in the snapshot. It
    /// then waits one frame and rebuilds the other state.
    /// </summary>
    private IEnumerator RestoreRunAwareEditNextFrame(RunAwareEditPayload payload, bool useOld)
    {
        DotInfo targetDotInfo = JsonUtility.FromJson<DotInfo>(
            useOld ? payload.newDotJson : payload.oldDotJson
        );

        if (targetDotInfo != null)
            RemoveExistingChamberByCodeImmediate(targetDotInfo.code);

        for (int i = 0; i < payload.lineJsons.Count; i++)
        {
            DataModels.LineInfo oldSnapshotInfo =
                JsonUtility.FromJson<DataModels.LineInfo>(payload.lineJsons[i]);

            if (oldSnapshotInfo == null || string.IsNullOrEmpty(oldSnapshotInfo.code))
                continue;

            lineController existingLine = FindLineByCode(oldSnapshotInfo.code);

            if (existingLine != null)
            {
                existingLine.transform.SetParent(null, false);
                existingLine.gameObject.SetActive(false);
                Destroy(existingLine.gameObject);
            }
        }

        // Wait one frame so Unity finishes object destruction before recreation.
        yield return null;

        RestoreRunAwareEdit(payload, useOld);
    }
    /// <summary>
    /// Builds the target chamber first, then rebuilds each snapshot line against it and places the
    /// line in its run container. The lines come from the one lineJsons snapshot whichever
    /// direction is applied.
    /// </summary>
    private void RestoreRunAwareEdit(RunAwareEditPayload payload, bool useOld)
    {
        DotInfo targetDotInfo = JsonUtility.FromJson<DotInfo>(
            useOld ? payload.oldDotJson : payload.newDotJson
        );

        // 1) Recreate the target chamber
        SaveBuildManager.Instance.InstantiateDotFromInfo(
            targetDotInfo,
            true,
            true
        );

        // 2) Rebuild all lines in that snapshot
        for (int i = 0; i < payload.lineJsons.Count; i++)
        {
            DataModels.LineInfo oldSnapshotInfo =
                JsonUtility.FromJson<DataModels.LineInfo>(payload.lineJsons[i]);

            if (oldSnapshotInfo == null || string.IsNullOrEmpty(oldSnapshotInfo.code))
                continue;

            // Remove any currently-existing line with same code
            lineController existingLine = FindLineByCode(oldSnapshotInfo.code);
            if (existingLine != null)
                Destroy(existingLine.gameObject);

            GameObject newLineGO =
                SaveBuildManager.Instance.InstantiateLineFromInfo(
                    oldSnapshotInfo,
                    true,   // include area
                    false,  // IMPORTANT:
                            // do NOT create chambers again because
                            // the target snapshot chamber exists already
                    true    // skip visual repositioning
                );

            lineController rebuiltLine =
                newLineGO.GetComponent<lineController>();

            // 3) Reconnect line -> chamber references
            RepairLineDotBindings(rebuiltLine, oldSnapshotInfo);
            
            string runName = payload.lineRunNames[i];
            DrainPlan.SewerType runType = payload.lineRunTypes[i];

            GameObject runGO = GameObject.Find(runName);

            if (runGO == null)
                runGO = CreateRunContainer(runName, runType, payload.runContainerLocalPosition);

            newLineGO.transform.SetParent(runGO.transform, false);
            newLineGO.transform.localPosition = oldSnapshotInfo.lineobjpos;
        }
        // Main lines are settled on the next frame, after the Destroy calls made here have
        // completed.
        StartCoroutine(ResolvePrimaryLinesNextFrame());
    }
    /// <summary>
    /// Restores a deleted line, and also redoes a line Create. It clears any line holding the same
    /// code, makes sure the run container exists, builds the line from the snapshot, reconnects its
    /// chambers, and then reassigns main-line ownership from dotWasMain.
    /// </summary>
    private void UndoDeleteLineSegment(string json)
    {
        LineDeletePayload payload =
            JsonUtility.FromJson<LineDeletePayload>(json);

        if (payload == null || string.IsNullOrEmpty(payload.lineJson))
            return;

        DataModels.LineInfo info =
            JsonUtility.FromJson<DataModels.LineInfo>(payload.lineJson);

        if (info == null || string.IsNullOrEmpty(info.code))
            return;

        // Remove any existing line instance first.
        lineController existingLine = FindLineByCode(info.code);
        if (existingLine != null)
            RemoveLineInstanceForRestore(existingLine);

        // Restore the run container before recreating the line.
        GameObject runGO = null;
        // With no stored run name, the line stays where InstantiateLineFromInfo put it and its
        // local position is not reapplied.
        if (!string.IsNullOrEmpty(payload.runContainerName))
        {
            runGO = GameObject.Find(payload.runContainerName);

            if (runGO == null)
            {
                runGO = CreateRunContainer(
                    payload.runContainerName,
                    payload.runType,
                    payload.runContainerLocalPosition
                );
            }
        }

        GameObject newLineGO =
            SaveBuildManager.Instance.InstantiateLineFromInfo(
                info,
                true,   // include area
                true,   // create chambers if missing
                true    // skip repositioning since we restore local position ourselves
            );

        if (newLineGO == null)
            return;

        lineController restoredLine =
            newLineGO.GetComponent<lineController>();

        if (restoredLine == null)
            return;

        // Reparent into the restored run container.
        if (runGO != null)
        {
            newLineGO.transform.SetParent(runGO.transform, false);
            newLineGO.transform.localPosition = info.lineobjpos;
        }

        // Repair line -> chamber references.
        RepairLineDotBindings(restoredLine, info);

        // Restore main/connected line ownership explicitly from payload.
        for (int i = 0; i < payload.dotCodes.Count; i++)
        {
            ChamberProperties cp = FindChamberByCode(payload.dotCodes[i]);
            if (cp == null)
                continue;

            // A missing entry counts as false. Chambers that were not main keep whatever line
            // RepairLineDotBindings or ResolvePrimaryLinesNextFrame gives them.
            bool wasMain = (i < payload.dotWasMain.Count) && payload.dotWasMain[i];

            if (wasMain)
            {
                cp.line = restoredLine;
                cp.linecode = restoredLine.code;
                // A blind chamber also records this line as its core target.
                if (cp.ChamberBlind)
                    cp.blindTargetCoreLineCode = restoredLine.code;
            }
        }

        // IMPORTANT:
        // Do NOT SnapToNode everything.
        // First rebuild the limb and restore blind helper visual positions.
        restoredLine.RebuildGeometryNow(false, false);

        if (!restoredLine.blindline)
            restoredLine.RestoreBlindPointVisualPositions();

        restoredLine.RebuildGeometryNow(true,true);
        StartCoroutine(ResolvePrimaryLinesNextFrame());
    }
    /// <summary>
    /// Redo logic for line "Delete": 
    /// - We remove the line's references from its chambers and destroy it again,
    ///   effectively 're-applying' the delete action.
    /// </summary>
    private void RedoDeleteLineSegment(string json)
    {
        // Removes the line from each of its chambers' LineControllers and clears chamber.line
        // where it pointed here, then destroys the line. The chambers and their linecode values
        // are left as they are.
        LineDeletePayload payload = JsonUtility.FromJson<LineDeletePayload>(json);
        DataModels.LineInfo info = JsonUtility.FromJson<DataModels.LineInfo>(payload.lineJson);

        var line = FindLineByCode(info.code);
        if (line == null) return;

        // Remove references from any chamber linking to that line, then destroy.
        foreach (var c in line.dots)
        {
            c.LineControllers.Remove(line);
            if (c.line == line) c.line = null;
        }
        Destroy(line.gameObject);
    }
    /// <summary>
    /// Used before a line is rebuilt from a snapshot, so no chamber is still linked to the old copy
    /// when the new one is bound.
    /// </summary>
    private void RemoveLineInstanceForRestore(lineController line)
    {
        if (line == null)
            return;

        // Break reverse references from chambers first.
        if (line.dots != null)
        {
            var dotsCopy = new List<ChamberProperties>(line.dots);

            for (int i = 0; i < dotsCopy.Count; i++)
            {
                ChamberProperties cp = dotsCopy[i];
                if (cp == null)
                    continue;

                cp.LineControllers?.Remove(line);

                // This line may temporarily still be cp.line during restore.
                // Clear it so the next restore pass can assign it cleanly.
                if (cp.line == line)
                    cp.line = null;
            }
        }

        // Unparented and deactivated before Destroy, so FindLineByCode, which walks LineParent
        // including inactive objects, no longer finds it for the rest of this frame.
        line.transform.SetParent(null, false);
        line.gameObject.SetActive(false);
        Destroy(line.gameObject);
    }
    /// <summary>
    /// Reverses a split: destroys the left and right lines and the inserted chamber, recreates the
    /// run container if needed, and then rebuilds and reconnects the original line.
    /// </summary>
    private void UndoInsertNodeSplit(string json)
    {
        InsertNodeSplitPayload payload =
            JsonUtility.FromJson<InsertNodeSplitPayload>(json);

        if (payload == null)
            return;

        DataModels.LineInfo originalInfo =
            JsonUtility.FromJson<DataModels.LineInfo>(payload.originalLineBeforeJson);

        DataModels.LineInfo leftInfo =
            JsonUtility.FromJson<DataModels.LineInfo>(payload.leftLineAfterJson);

        DataModels.LineInfo rightInfo =
            JsonUtility.FromJson<DataModels.LineInfo>(payload.rightLineAfterJson);

        DataModels.DotInfo insertedDotInfo =
            JsonUtility.FromJson<DotInfo>(payload.insertedDotJson);

        // All four snapshots are required; if any fails to parse, the scene is left untouched
        // rather than half restored.
        if (originalInfo == null || leftInfo == null || rightInfo == null || insertedDotInfo == null)
            return;

        // Remove split results.
        lineController leftLine = FindLineByCode(leftInfo.code);
        lineController rightLine = FindLineByCode(rightInfo.code);

        if (leftLine != null)
            DestroyLineCleanly(leftLine);

        if (rightLine != null)
            DestroyLineCleanly(rightLine);

        // Remove inserted node chamber.
        ChamberProperties insertedChamber = FindChamberByCode(insertedDotInfo.code);
        if (insertedChamber != null)
        {
            insertedChamber.DeleteChamber(false);

            var root = GetChamberRoot(insertedChamber);
            if (root != null)
                Destroy(root);
        }

        // Restore original pre-split line.
        GameObject runGO = GameObject.Find(payload.runContainerName);
        if (runGO == null)
        {
            runGO = CreateRunContainer(
                payload.runContainerName,
                payload.runType,
                payload.runContainerLocalPosition
            );
        }

        GameObject restoredLineGO =
            SaveBuildManager.Instance.InstantiateLineFromInfo(
                originalInfo,
                true,   // include area
                true,   // create missing chambers
                true    // skip reposition (we restore local pos manually)
            );

        restoredLineGO.transform.SetParent(runGO.transform, false);
        restoredLineGO.transform.localPosition = originalInfo.lineobjpos;

        lineController restoredLine = restoredLineGO.GetComponent<lineController>();
        RepairLineDotBindings(restoredLine, originalInfo);
        StartCoroutine(ResolvePrimaryLinesNextFrame());
    }
    /// <summary>
    /// Removes the restored original line, makes sure the run container and the inserted chamber
    /// exist, and then rebuilds both halves. The chamber comes first because each half finds its
    /// chambers by code when its bindings are repaired.
    /// </summary>
    private void RedoInsertNodeSplit(string json)
    {
        InsertNodeSplitPayload payload =
            JsonUtility.FromJson<InsertNodeSplitPayload>(json);

        if (payload == null)
            return;

        DataModels.LineInfo originalInfo =
            JsonUtility.FromJson<DataModels.LineInfo>(payload.originalLineBeforeJson);

        DataModels.LineInfo leftInfo =
            JsonUtility.FromJson<DataModels.LineInfo>(payload.leftLineAfterJson);

        DataModels.LineInfo rightInfo =
            JsonUtility.FromJson<DataModels.LineInfo>(payload.rightLineAfterJson);

        DataModels.DotInfo insertedDotInfo =
            JsonUtility.FromJson<DotInfo>(payload.insertedDotJson);

        if (originalInfo == null || leftInfo == null || rightInfo == null || insertedDotInfo == null)
            return;

        // Remove the restored original line if it currently exists.
        lineController currentOriginal = FindLineByCode(originalInfo.code);
        if (currentOriginal != null)
            DestroyLineCleanly(currentOriginal);

        // Ensure run container exists.
        GameObject runGO = GameObject.Find(payload.runContainerName);
        if (runGO == null)
        {
            runGO = CreateRunContainer(
                payload.runContainerName,
                payload.runType,
                payload.runContainerLocalPosition
            );
        }

        // Recreate inserted node chamber if missing.
        if (FindChamberByCode(insertedDotInfo.code) == null)
        {
            SaveBuildManager.Instance.InstantiateDotFromInfo(
                insertedDotInfo,
                true,
                true
            );
        }

        // Recreate left split line.
        RecreateSplitLine(leftInfo, runGO);

        // Recreate right split line.
        RecreateSplitLine(rightInfo, runGO);
        StartCoroutine(ResolvePrimaryLinesNextFrame());
    }
    /// <summary>
    /// Replaces any line that already holds the code, builds the snapshot, places it in runGO at
    /// its stored local position, and reconnects its chambers. A null info or container skips it.
    /// </summary>
    private void RecreateSplitLine(DataModels.LineInfo lineInfo, GameObject runGO)
    {
        if (lineInfo == null || runGO == null)
            return;

        lineController existing = FindLineByCode(lineInfo.code);
        if (existing != null)
            DestroyLineCleanly(existing);

        GameObject newLineGO =
            SaveBuildManager.Instance.InstantiateLineFromInfo(
                lineInfo,
                true,   // include area
                true,   // create missing chambers
                true    // skip reposition; we restore local pos manually
            );

        newLineGO.transform.SetParent(runGO.transform, false);
        newLineGO.transform.localPosition = lineInfo.lineobjpos;

        lineController rebuiltLine =
            newLineGO.GetComponent<lineController>();

        RepairLineDotBindings(rebuiltLine, lineInfo);
    }
    /// <summary>
    /// Besides dropping the line from each chamber's list, this also clears linecode on chambers
    /// whose main line it was, so those chambers no longer name the destroyed line.
    /// </summary>
    private void DestroyLineCleanly(lineController line)
    {
        if (line == null)
            return;

        if (line.dots != null)
        {
            foreach (var c in line.dots)
            {
                if (c == null)
                    continue;

                c.LineControllers.Remove(line);

                if (c.line == line)
                {
                    c.line = null;
                    c.linecode = string.Empty;
                }
            }
        }

        Destroy(line.gameObject);
    }
    #endregion
    #region Plot Features (Undo/Redo + Helpers)
    /// <summary>
    /// Plot Create and Delete records carry a bare PlotInfo; Edit records carry an EditPayload
    /// holding two PlotInfo strings.
    /// </summary>
    private void HandlePlotUndo(ActionRecord r)
    {
        switch (r.actionType)
        {
            case ActionType.Create: UndoCreatePlot(r.jsonData); break;
            case ActionType.Delete: RedoCreatePlot(r.jsonData); break;
            case ActionType.Edit: UndoPlotEdit(r.jsonData); break;
        }
    }
    private void HandlePlotRedo(ActionRecord r)
    {
        switch (r.actionType)
        {
            case ActionType.Create: RedoCreatePlot(r.jsonData); break;
            case ActionType.Delete: UndoCreatePlot(r.jsonData); break;
            case ActionType.Edit: RedoPlotEdit(r.jsonData); break;
        }
    }
    /// <summary>
    /// Destroys the active plot whose LineGenerator code matches; if none is found, nothing
    /// happens.
    /// </summary>
    private void UndoCreatePlot(string json)
    {
        DataModels.PlotInfo payload = JsonUtility.FromJson<DataModels.PlotInfo>(json);
        var obj = FindHelper.Find<LineGenerator>(saveManager.PlotParent, x => x.code == payload.code);
        if (obj != null) 
            Destroy(obj);
    }
    /// <summary>
    /// Rebuilds the plot and shows its point markers for 0.5 seconds.
    /// </summary>
    private void RedoCreatePlot(string json)
    {
        DataModels.PlotInfo info = JsonUtility.FromJson<DataModels.PlotInfo>(json);
        GameObject newObj = SaveBuildManager.Instance.InstantiatePlotFromInfo(info);

        if (newObj != null)
        {
            LineGenerator script = newObj.gameObject.GetComponent<LineGenerator>();

            if (script != null)
                StartCoroutine(FlashAllPoints(newObj, script.Points, 0.5f));
        }
    }
    /// <summary>
    /// Finds the plot to replace by the code in the old data, so it relies on an edit keeping the
    /// plot's code.
    /// </summary>
    private void UndoPlotEdit(string json)
    {
        var payload = JsonUtility.FromJson<EditPayload>(json);
        var prevData = JsonUtility.FromJson<PlotInfo>(payload.oldData);

        // Remove the plot object by parsing the json
        var obj = FindHelper.Find<LineGenerator>(saveManager.PlotParent, 
                                                 x => x.code == prevData.code);
        if (obj != null) Destroy(obj);

        // Recreate from the old data
        GameObject newObj = SaveBuildManager.Instance.InstantiatePlotFromInfo(prevData);

        if (newObj != null)
        {
            LineGenerator script = newObj.gameObject.GetComponent<LineGenerator>();

            if (script != null)
                StartCoroutine(FlashAllPoints(newObj, script.Points, 0.5f));
        }
    }
    private void RedoPlotEdit(string json)
    {
        var payload = JsonUtility.FromJson<EditPayload>(json);
        var newData = JsonUtility.FromJson<PlotInfo>(payload.newData);

        // Remove the plot object again (the edited version)
        var obj = FindHelper.Find<LineGenerator>(saveManager.PlotParent, 
                                                    x => x.code == newData.code);
        if (obj != null) Destroy(obj);

        // Recreate from the new data
        GameObject newObj = SaveBuildManager.Instance.InstantiatePlotFromInfo(newData);

        if (newObj != null)
        {
            LineGenerator script = newObj.gameObject.GetComponent<LineGenerator>();

            if (script != null)
                StartCoroutine(FlashAllPoints(newObj, script.Points, 0.5f));
        }
    }
    /// <summary>
    /// Enables each point's Image, waits duration seconds of frame time, then disables them again.
    /// If the plot object is destroyed during the wait, the coroutine ends and the points stay
    /// enabled. Example: at 60 frames per second, 0.5 seconds is about 30 frames.
    /// </summary>
    private IEnumerator FlashAllPoints(GameObject plotObj, List<GameObject> points, float duration)
    {
        // Copied so later changes to the caller's list do not change which points are switched
        // off.
        var pts = new List<GameObject>(points);

        // Force-on all points
        foreach (var pt in pts)
        {
            if (pt == null) 
                continue;

            var image = pt.GetComponent<UnityEngine.UI.Image>();

            if (image != null)
                image.enabled = true;
        }

        // Wait until duration elapses or the plot is destroyed
        float elapsed = 0f;
        while (elapsed < duration)
        {
            if (plotObj == null)
                yield break;    // bail if plot was destroyed mid-flash

            elapsed += Time.deltaTime;
            yield return null;
        }

        // Force-off all points — tolerant of destroyed objects
        foreach (var pt in pts)
        {
            if (pt == null)
                continue;

            var image = pt.GetComponent<UnityEngine.UI.Image>();

            if (image != null)
                image.enabled = false;
        }
    }
    #endregion

    #region LineShape Features (Undo/Redo + Helpers)
    private void HandleLineShapeUndo(ActionRecord r)
    {
        switch (r.actionType)
        {
            case ActionType.Create: UndoCreateLineShape(r.jsonData); break;
            case ActionType.Delete: RedoCreateLineShape(r.jsonData); break;
            case ActionType.Edit: UndoLineShapeEdit(r.jsonData); break;
        }
    }
    private void HandleLineShapeRedo(ActionRecord r)
    {
        switch (r.actionType)
        {
            case ActionType.Create: RedoCreateLineShape(r.jsonData); break;
            case ActionType.Delete: UndoCreateLineShape(r.jsonData); break;
            case ActionType.Edit: RedoLineShapeEdit(r.jsonData); break;
        }
    }
    /// <summary>
    /// Destroys the active line shape under LineShapeParent whose LineDrawController code matches.
    /// </summary>
    private void UndoCreateLineShape(string json)
    {
        LineShapeInfo payload = JsonUtility.FromJson<LineShapeInfo>(json);

        var obj = FindHelper.Find<LineDrawController>(saveManager.LineShapeParent, x => x.code == payload.code);
        if (obj != null) Destroy(obj);
    }
    private void RedoCreateLineShape(string json)
    {
        LineShapeInfo info = JsonUtility.FromJson<LineShapeInfo>(json);
        GameObject newObj = SaveBuildManager.Instance.InstantiateLineShapeFromInfo(info);

        if (newObj != null)
        {
            LineDrawController script = newObj.gameObject.GetComponent<LineDrawController>();

            if (script != null)
                StartCoroutine(FlashAllPoints(newObj, script.Points, 0.5f));
        }
    }

    /// <summary>
    /// Follows the plot pattern: find the shape by the old code, destroy it, rebuild it from the
    /// old info, and flash its points.
    /// </summary>
    private void UndoLineShapeEdit(string json)
    {
        EditPayload payload = JsonUtility.FromJson<EditPayload>(json);

        var oldInfo = JsonUtility.FromJson<LineShapeInfo>(payload.oldData);

        // Remove the LineShape from the scene
        var obj = FindHelper.Find<LineDrawController>(saveManager.LineShapeParent, x => x.code == oldInfo.code);
        if (obj != null) Destroy(obj);

        // Recreate it using old data
        GameObject newObj = SaveBuildManager.Instance.InstantiateLineShapeFromInfo(oldInfo);

        if (newObj != null)
        {
            LineDrawController script = newObj.gameObject.GetComponent<LineDrawController>();

            if (script != null)
                StartCoroutine(FlashAllPoints(newObj, script.Points, 0.5f));
        }
    }
    private void RedoLineShapeEdit(string json)
    {
        EditPayload payload = JsonUtility.FromJson<EditPayload>(json);

        var newInfo = JsonUtility.FromJson<LineShapeInfo>(payload.newData);

        // Remove the LineShape if it exists
        var obj = FindHelper.Find<LineDrawController>(saveManager.LineShapeParent, x => x.code == newInfo.code);
        if (obj != null) Destroy(obj);

        // Recreate it using new data
        GameObject newObj = SaveBuildManager.Instance.InstantiateLineShapeFromInfo(newInfo);

        if (newObj != null)
        {
            LineDrawController script = newObj.gameObject.GetComponent<LineDrawController>();

            if (script != null)
                StartCoroutine(FlashAllPoints(newObj, script.Points, 0.5f));
        }
    }
    #endregion

    #region SiteBoundary Features (Undo/Redo + Helpers)
    private void HandleSiteBoundaryUndo(ActionRecord r)
    {
        switch (r.actionType)
        {
            case ActionType.Create: UndoCreateSiteBoundary(r.jsonData); break;
            case ActionType.Delete: RedoCreateSiteBoundary(r.jsonData); break;
            case ActionType.Edit: UndoSiteBoundaryEdit(r.jsonData); break;
        }
    }
    private void HandleSiteBoundaryRedo(ActionRecord r)
    {
        switch (r.actionType)
        {
            case ActionType.Create: RedoCreateSiteBoundary(r.jsonData); break;
            case ActionType.Delete: UndoCreateSiteBoundary(r.jsonData); break;
            case ActionType.Edit: RedoSiteBoundaryEdit(r.jsonData); break;
        }
    }
    /// <summary>
    /// Returns early if the JSON does not parse into a SiteBoundaryInfo; otherwise destroys the
    /// matching boundary under SiteBoundaryParent.
    /// </summary>
    private void UndoCreateSiteBoundary(string json)
    {
        var info = JsonUtility.FromJson<SiteBoundaryInfo>(json);
        if (info == null) return;

        var obj = FindHelper.Find<SiteBoundaryController>(
            saveManager.SiteBoundaryParent,
            x => x.code == info.code
        );
        if (obj != null) Destroy(obj);
    }

    private void RedoCreateSiteBoundary(string json)
    {
        var info = JsonUtility.FromJson<SiteBoundaryInfo>(json);
        if (info == null) return;

        var newObj = SaveBuildManager.Instance.InstantiateSiteBoundaryFromInfo(info);
        if (newObj != null)
        {
            var script = newObj.GetComponent<SiteBoundaryController>();
            if (script != null) StartCoroutine(FlashAllPoints(newObj, script.Points, 0.5f));
        }
    }

    /// <summary>
    /// Replaces the boundary with its old state, searching by the old code and flashing the points
    /// of the rebuilt object.
    /// </summary>
    private void UndoSiteBoundaryEdit(string json)
    {
        var payload = JsonUtility.FromJson<EditPayload>(json);
        if (payload == null) return;

        var oldInfo = JsonUtility.FromJson<SiteBoundaryInfo>(payload.oldData);
        if (oldInfo == null) return;

        var obj = FindHelper.Find<SiteBoundaryController>(
            saveManager.SiteBoundaryParent,
            x => x.code == oldInfo.code
        );
        if (obj != null) Destroy(obj);

        var newObj = SaveBuildManager.Instance.InstantiateSiteBoundaryFromInfo(oldInfo);
        if (newObj != null)
        {
            var script = newObj.GetComponent<SiteBoundaryController>();
            if (script != null) StartCoroutine(FlashAllPoints(newObj, script.Points, 0.5f));
        }
    }

    private void RedoSiteBoundaryEdit(string json)
    {
        var payload = JsonUtility.FromJson<EditPayload>(json);
        if (payload == null) return;

        var newInfo = JsonUtility.FromJson<SiteBoundaryInfo>(payload.newData);
        if (newInfo == null) return;

        var obj = FindHelper.Find<SiteBoundaryController>(
            saveManager.SiteBoundaryParent,
            x => x.code == newInfo.code
        );
        if (obj != null) Destroy(obj);

        var newObj = SaveBuildManager.Instance.InstantiateSiteBoundaryFromInfo(newInfo);
        if (newObj != null)
        {
            var script = newObj.GetComponent<SiteBoundaryController>();
            if (script != null) StartCoroutine(FlashAllPoints(newObj, script.Points, 0.5f));
        }
    }
    #endregion

    #region Shape Features (Undo/Redo + Helpers)
    /// <summary>
    /// Squares and circles share this handler; ShapeInfo.shapeIdentifier chooses which parent is
    /// searched.
    /// </summary>
    private void HandleShapeUndo(ActionRecord r)
    {
        switch (r.actionType)
        {
            case ActionType.Create: UndoCreateShape(r.jsonData); break;
            case ActionType.Delete: RedoCreateShape(r.jsonData); break;
            case ActionType.Edit: UndoShapeEdit(r.jsonData); break;
        }
    }
    private void HandleShapeRedo(ActionRecord r)
    {
        switch (r.actionType)
        {
            case ActionType.Create: RedoCreateShape(r.jsonData); break;
            case ActionType.Delete: UndoCreateShape(r.jsonData); break;
            case ActionType.Edit: RedoShapeEdit(r.jsonData); break;
        }
    }
    /// <summary>
    /// Only "square" and "circle" map to a parent; for any other identifier the parent stays null
    /// and a warning is logged before the search.
    /// </summary>
    private void UndoCreateShape(string json)
    {
        ShapeInfo payload = JsonUtility.FromJson<ShapeInfo>(json);
        Transform parent = null;
        if (payload.shapeIdentifier == "square") parent = saveManager.SquareParent;
        else if (payload.shapeIdentifier == "circle") parent = saveManager.CircleParent;

        if (parent == null) Debug.LogWarning("Parent Null!");
        var obj = FindHelper.Find<ShapeScript>(parent, x => x.code == payload.code);
        if (obj != null) Destroy(obj);
    }

    /// <summary>
    /// Rebuilds the shape from its snapshot, passing null for the second argument.
    /// </summary>
    private void RedoCreateShape(string json)
    {
        ShapeInfo info = JsonUtility.FromJson<ShapeInfo>(json);

        SaveBuildManager.Instance.InstantiateShapeFromInfo(info, null);
    }

    /// <summary>
    /// The parent is chosen from the old identifier and the shape is found by the old code, so this
    /// relies on an edit keeping both the kind and the code.
    /// </summary>
    private void UndoShapeEdit(string json)
    {
        var payload = JsonUtility.FromJson<EditPayload>(json);
        var oldInfo = JsonUtility.FromJson<ShapeInfo>(payload.oldData);

        Transform parent = null;
        if (oldInfo.shapeIdentifier == "square") parent = saveManager.SquareParent;
        else if (oldInfo.shapeIdentifier == "circle") parent = saveManager.CircleParent;

        if (parent == null) Debug.LogWarning("Parent Null!");
        var obj = FindHelper.Find<ShapeScript>(parent, x => x.code == oldInfo.code);

        if (obj != null) Destroy(obj);
        SaveBuildManager.Instance.InstantiateShapeFromInfo(oldInfo, null);
    }

    private void RedoShapeEdit(string json)
    {
        var payload = JsonUtility.FromJson<EditPayload>(json);
        var newInfo = JsonUtility.FromJson<ShapeInfo>(payload.newData);

        Transform parent = null;
        if (newInfo.shapeIdentifier == "square") parent = saveManager.SquareParent;
        else if (newInfo.shapeIdentifier == "circle") parent = saveManager.CircleParent;

        if (parent == null) Debug.LogWarning("Parent Null!");
        var obj = FindHelper.Find<ShapeScript>(parent, x => x.code == newInfo.code);
        if (obj != null) Destroy(obj);

        SaveBuildManager.Instance.InstantiateShapeFromInfo(newInfo, null);
    }
    #endregion

    #region TextBox Features (Undo/Redo + Helpers)
    /// <summary>
    /// TextBox Reference records carry a TextPayload and change only the text in place; Edit
    /// records carry two TextBoxInfo snapshots and rebuild the whole box.
    /// </summary>
    private void HandleTextBoxUndo(ActionRecord r)
    {
        switch (r.actionType)
        {
            case ActionType.Create: UndoCreateTextBox(r.jsonData); break;
            case ActionType.Delete: RedoCreateTextBox(r.jsonData); break;
            case ActionType.Edit: UndoTextBoxEdit(r.jsonData); break;
            case ActionType.Reference: UndoTextBoxReference(r.jsonData); break;
        }
    }
    private void HandleTextBoxRedo(ActionRecord r)
    {
        switch (r.actionType)
        {
            case ActionType.Create: RedoCreateTextBox(r.jsonData); break;
            case ActionType.Delete: UndoCreateTextBox(r.jsonData); break;
            case ActionType.Edit: RedoTextBoxEdit(r.jsonData); break;
            case ActionType.Reference: RedoTextBoxReference(r.jsonData); break;
        }
    }
    /// <summary>
    /// The text editor is closed before the box is destroyed, so it is not left attached to an
    /// object that is being removed.
    /// </summary>
    private void UndoCreateTextBox(string json)
    {
        TextBoxInfo payload = JsonUtility.FromJson<TextBoxInfo>(json);

        GameObject obj = FindHelper.Find<TextBoxScript>(saveManager.TextBoxParent, x => x.code == payload.code);

        textEditor?.CloseEditor();

        if (obj != null) 
            Destroy(obj);
    }
    private void RedoCreateTextBox(string json)
    {
        TextBoxInfo info = JsonUtility.FromJson<TextBoxInfo>(json);

        SaveBuildManager.Instance.InstantiateTextBoxFromInfo(info);
        textEditor?.CloseEditor();
    }
    /// <summary>
    /// Sets the field text and previousText to the same value, so the box's stored previous text
    /// matches what is shown, then resizes the box to fit.
    /// </summary>
    private void UndoTextBoxReference(string json)
    {
        TextPayload payload = JsonUtility.FromJson<TextPayload>(json);
        var obj = FindHelper.Find<TextBoxScript>(saveManager.TextBoxParent, 
                                                 x => x.code == payload.objectCode);

        if (obj != null)
        {
            var tb = obj.GetComponent<TextBoxScript>();

            if (tb != null)
            {
                tb.TextBoxField.text = payload.prevText;
                tb.previousText = payload.prevText;
                tb.UpdateSize();
            }
        }
    }
    private void RedoTextBoxReference(string json)
    {
        TextPayload payload = JsonUtility.FromJson<TextPayload>(json);

        var obj = FindHelper.Find<TextBoxScript>(saveManager.TextBoxParent, 
                                                 x => x.code == payload.objectCode);
        
        if (obj != null)
        {
            var tb = obj.GetComponent<TextBoxScript>();

            if (tb != null)
            {
                tb.TextBoxField.text = payload.newText;
                tb.previousText = payload.newText;
                tb.UpdateSize();
            }
        }
    }
    /// <summary>
    /// Rebuilds the box from the old snapshot and, when a text editor exists, passes it the new
    /// box's input field and RectTransform.
    /// </summary>
    private void UndoTextBoxEdit(string json)
    {
        var payload = JsonUtility.FromJson<EditPayload>(json);
        var oldInfo = JsonUtility.FromJson<TextBoxInfo>(payload.oldData);

        var obj = FindHelper.Find<TextBoxScript>(saveManager.TextBoxParent,
                                                 x => x.code == oldInfo.code);
        if (obj != null) 
            Destroy(obj);

        var newObj = SaveBuildManager.Instance.InstantiateTextBoxFromInfo(oldInfo);

        if (newObj != null)
        {
            var script = newObj.GetComponent<TextBoxScript>();

            if (newObj == null) return;
            if (textEditor == null) return;

            if (textEditor != null)
                textEditor.SendInputField(script.TextBoxField, script.TextBoxField.gameObject.GetComponent<RectTransform>());
        }
    }

    private void RedoTextBoxEdit(string json)
    {
        var payload = JsonUtility.FromJson<EditPayload>(json);
        var newInfo = JsonUtility.FromJson<TextBoxInfo>(payload.newData);

        var obj = FindHelper.Find<TextBoxScript>(saveManager.TextBoxParent,
                                                 x => x.code == newInfo.code);
        if (obj != null) 
            Destroy(obj);

        var newObj = SaveBuildManager.Instance.InstantiateTextBoxFromInfo(newInfo);

        if (newObj != null)
        {
            var script = newObj.GetComponent<TextBoxScript>();

            if (newObj == null) return;
            if (textEditor == null) return;

            if (textEditor != null)
                textEditor.SendInputField(script.TextBoxField, script.TextBoxField.gameObject.GetComponent<RectTransform>());
        }
    }
    #endregion

    #region Foliage (Asset) Features (Undo/Redo + Helpers)
    private void HandleAssetUndo(ActionRecord r)
    {
        switch (r.actionType)
        {
            case ActionType.Create: UndoCreateAsset(r.jsonData); break;
            case ActionType.Delete: RedoCreateAsset(r.jsonData); break;
            case ActionType.Edit: UndoAssetEdit(r.jsonData); break;
        }
    }
    private void HandleAssetRedo(ActionRecord r)
    {
        switch (r.actionType)
        {
            case ActionType.Create: RedoCreateAsset(r.jsonData); break;
            case ActionType.Delete: UndoCreateAsset(r.jsonData); break;
            case ActionType.Edit: RedoAssetEdit(r.jsonData); break;
        }
    }
    /// <summary>
    /// Foliage assets are found by their ShapeScript component under FoliageParent.
    /// </summary>
    private void UndoCreateAsset(string json)
    {
        AssetInfo payload = JsonUtility.FromJson<AssetInfo>(json);

        var obj = FindHelper.Find<ShapeScript>(saveManager.FoliageParent, x => x.code == payload.code);
        if (obj != null)
            Destroy(obj);
    }
    /// <summary>
    /// Rebuilds a foliage asset from its AssetInfo; roads are rebuilt through the same call.
    /// </summary>
    private void RedoCreateAsset(string json)
    {
        AssetInfo info = JsonUtility.FromJson<AssetInfo>(json);
        SaveBuildManager.Instance.InstantiateAssetFromInfo(info);
    }
    private void UndoAssetEdit(string json)
    {
        var payload = JsonUtility.FromJson<EditPayload>(json);
        var oldInfo = JsonUtility.FromJson<AssetInfo>(payload.oldData);

        var obj = FindHelper.Find<ShapeScript>(saveManager.FoliageParent, x => x.code == oldInfo.code);

        if (obj != null) 
            Destroy(obj);

        SaveBuildManager.Instance.InstantiateAssetFromInfo(oldInfo);
    }
    private void RedoAssetEdit(string json)
    {
        var payload = JsonUtility.FromJson<EditPayload>(json);
        var newInfo = JsonUtility.FromJson<AssetInfo>(payload.newData);

        var obj = FindHelper.Find<ShapeScript>(saveManager.FoliageParent, x => x.code == newInfo.code);
        if (obj != null) 
            Destroy(obj);

        SaveBuildManager.Instance.InstantiateAssetFromInfo(newInfo);
    }
    #endregion

    #region Road Features (Undo/Redo + Helpers)
    // These mirror the Foliage undo/redo above

    private void HandleRoadUndo(ActionRecord r)
    {
        switch (r.actionType)
        {
            case ActionType.Create: UndoCreateRoad(r.jsonData); break;
            case ActionType.Delete: RedoCreateRoad(r.jsonData); break;
            case ActionType.Edit: UndoRoadEdit(r.jsonData); break;
        }
    }
    private void HandleRoadRedo(ActionRecord r)
    {
        switch (r.actionType)
        {
            case ActionType.Create: RedoCreateRoad(r.jsonData); break;
            case ActionType.Delete: UndoCreateRoad(r.jsonData); break;
            case ActionType.Edit: RedoRoadEdit(r.jsonData); break;
        }
    }
    /// <summary>
    /// Roads are stored as AssetInfo but found by RoadScript under RoadParent. Find already returns
    /// the GameObject, so obj.gameObject is that same object.
    /// </summary>
    private void UndoCreateRoad(string json)
    {
        AssetInfo info = JsonUtility.FromJson<AssetInfo>(json);

        var obj = FindHelper.Find<RoadScript>(saveManager.RoadParent,
                                                  x => x.code == info.code);
        if (obj != null)
            Destroy(obj.gameObject);
    }

    private void RedoCreateRoad(string json)
    {
        AssetInfo info = JsonUtility.FromJson<AssetInfo>(json);
        SaveBuildManager.Instance.InstantiateAssetFromInfo(info);
    }

    /// <summary>
    /// Removes the road by the code in newData and rebuilds it from oldData, so the step still
    /// works when an edit changed the code. RedoRoadEdit does the reverse.
    /// </summary>
    private void UndoRoadEdit(string json)
    {
        var payload = JsonUtility.FromJson<EditPayload>(json);
        var oldInfo = JsonUtility.FromJson<AssetInfo>(payload.oldData);

        // Remove the new version
        UndoCreateRoad(payload.newData);

        // Re-create old version
        SaveBuildManager.Instance.InstantiateAssetFromInfo(oldInfo);
    }
    private void RedoRoadEdit(string json)
    {
        var payload = JsonUtility.FromJson<EditPayload>(json);
        var newInfo = JsonUtility.FromJson<AssetInfo>(payload.newData);

        UndoCreateRoad(payload.oldData); // delete old one again
        SaveBuildManager.Instance.InstantiateAssetFromInfo(newInfo);
    }
    #endregion
    #region Label Features (Undo/Redo + Helpers)
    /// <summary>
    /// Label Create and Delete records carry a LabelInfo; Edit records carry an EditPayload of two
    /// LabelUndoInfo strings, applied to the existing label in place.
    /// </summary>
    private void HandleLabelUndo(ActionRecord r)
    {
        switch (r.actionType)
        {
            case ActionType.Create:
                UndoLabel(r.jsonData);
                break;

            case ActionType.Delete:
                RedoLabel(r.jsonData);
                break;

            case ActionType.Edit:
                UndoLabelEdit(r.jsonData);
                break;
        }
    }

    private void HandleLabelRedo(ActionRecord r)
    {
        switch (r.actionType)
        {
            case ActionType.Create:
                RedoLabel(r.jsonData);
                break;

            case ActionType.Delete:
                UndoLabel(r.jsonData);
                break;

            case ActionType.Edit:
                RedoLabelEdit(r.jsonData);
                break;
        }
    }

    /// <summary>
    /// Removes the label from its owning line's labels list before destroying it, so the line no
    /// longer refers to it. The owner is searched with FindHelper, which covers active lines only,
    /// and a missing owner is tolerated.
    /// </summary>
    private void UndoLabel(string json)
    {
        LabelInfo info = JsonUtility.FromJson<LabelInfo>(json);
        if (info == null)
            return;

        var obj = FindHelper.Find<LabelController>(
            saveManager.LabelParent,
            x => x.code == info.labelCode
        );

        if (obj == null)
            return;

        LabelController labelController = obj.GetComponent<LabelController>();
        if (labelController == null)
            return;

        // Remove from owner line label list
        GameObject lineObj = FindHelper.Find<lineController>(
            saveManager.LineParent,
            x => x.code == info.lineCode
        );

        if (lineObj != null)
        {
            lineController lc = lineObj.GetComponent<lineController>();
            if (lc != null && lc.labels != null)
                lc.labels.Remove(labelController);
        }

        Destroy(labelController.gameObject);
    }

    private void RedoLabel(string json)
    {
        LabelInfo info = JsonUtility.FromJson<LabelInfo>(json);
        SaveBuildManager.Instance.InstantiateLabelFromInfo(info);
    }

    private void UndoLabelEdit(string json)
    {
        EditPayload payload = JsonUtility.FromJson<EditPayload>(json);
        if (payload == null || string.IsNullOrEmpty(payload.oldData))
            return;

        ApplyLabelUndoState(payload.oldData);
    }

    private void RedoLabelEdit(string json)
    {
        EditPayload payload = JsonUtility.FromJson<EditPayload>(json);
        if (payload == null || string.IsNullOrEmpty(payload.newData))
            return;

        ApplyLabelUndoState(payload.newData);
    }

    /// <summary>
    /// Changes the existing label through ApplyLabelUndoInfo instead of rebuilding it. If the label
    /// cannot be found, a warning is logged and nothing is recreated.
    /// </summary>
    private void ApplyLabelUndoState(string json)
    {
        LabelUndoInfo info = JsonUtility.FromJson<LabelUndoInfo>(json);
        if (info == null || string.IsNullOrEmpty(info.labelCode))
            return;

        GameObject obj = FindHelper.Find<LabelController>(
            saveManager.LabelParent,
            x => x.code == info.labelCode
        );

        if (obj == null)
        {
            Debug.LogWarning($"[Label Undo] Unable to find label '{info.labelCode}'.");
            return;
        }

        LabelController lc = obj.GetComponent<LabelController>();
        if (lc == null)
            return;

        lc.ApplyLabelUndoInfo(info);
    }
    #endregion
    #region Dimension Undo/Redo + Helpers

    private void HandleDimensionUndo(ActionRecord r)
    {
        switch (r.actionType)
        {
            case ActionType.Create:
                UndoDimension(r.jsonData);
                break;

            case ActionType.Delete:
                RedoDimension(r.jsonData);
                break;

            case ActionType.Edit:
                UndoDimensionEdit(r.jsonData);
                break;
        }
    }

    private void HandleDimensionRedo(ActionRecord r)
    {
        switch (r.actionType)
        {
            case ActionType.Create:
                RedoDimension(r.jsonData);
                break;

            case ActionType.Delete:
                UndoDimension(r.jsonData);
                break;

            case ActionType.Edit:
                RedoDimensionEdit(r.jsonData);
                break;
        }
    }

    /// <summary>
    /// Destroys the object of the active DimensionScript under DimensionParent whose code matches.
    /// </summary>
    private void UndoDimension(string json)
    {
        DimensionInfo info = JsonUtility.FromJson<DimensionInfo>(json);
        if (info == null) return;

        var obj = FindHelper.Find<DimensionScript>(
            saveManager.DimensionParent,
            x => x.code == info.code
        );

        if (obj == null) return;

        DimensionScript ds = obj.GetComponent<DimensionScript>();
        if (ds == null) return;

        Destroy(ds.gameObject);
    }

    private void RedoDimension(string json)
    {
        DimensionInfo info = JsonUtility.FromJson<DimensionInfo>(json);
        SaveBuildManager.Instance.InstantiateDimensionFromInfo(info);
    }

    /// <summary>
    /// Like the road edit, removes the dimension by the code in newData and rebuilds it from
    /// oldData.
    /// </summary>
    private void UndoDimensionEdit(string json)
    {
        EditPayload payload = JsonUtility.FromJson<EditPayload>(json);

        DimensionInfo oldInfo =
            JsonUtility.FromJson<DimensionInfo>(payload.oldData);

        // Remove the edited dimension
        UndoDimension(payload.newData);

        // Recreate old version
        SaveBuildManager.Instance.InstantiateDimensionFromInfo(oldInfo);
    }

    private void RedoDimensionEdit(string json)
    {
        EditPayload payload = JsonUtility.FromJson<EditPayload>(json);

        DimensionInfo newInfo =
            JsonUtility.FromJson<DimensionInfo>(payload.newData);

        // Remove the old version again
        UndoDimension(payload.oldData);

        // Recreate new version
        SaveBuildManager.Instance.InstantiateDimensionFromInfo(newInfo);
    }

    #endregion
    #region InsertedImage Undo/Redo

    private void HandleInsertedImageUndo(ActionRecord r)
    {
        switch (r.actionType)
        {
            case ActionType.Create:
                RemoveInsertedImage(r.jsonData);
                break;

            case ActionType.Delete:
                RestoreInsertedImage(r.jsonData);
                break;

            case ActionType.Edit:
                UndoInsertedImageEdit(r.jsonData);
                break;
        }
    }

    private void HandleInsertedImageRedo(ActionRecord r)
    {
        switch (r.actionType)
        {
            case ActionType.Create:
                RestoreInsertedImage(r.jsonData);
                break;

            case ActionType.Delete:
                RemoveInsertedImage(r.jsonData);
                break;

            case ActionType.Edit:
                RedoInsertedImageEdit(r.jsonData);
                break;
        }
    }

    /// <summary>
    /// Includes inactive images, unlike the FindHelper-based lookups. Returns null when the parent
    /// is missing or the code is empty.
    /// </summary>
    private InsertedImageScript FindInsertedImage(string code)
    {
        if (saveManager == null || saveManager.InsertedImageParent == null || string.IsNullOrEmpty(code))
            return null;

        return saveManager.InsertedImageParent
            .GetComponentsInChildren<InsertedImageScript>(true)
            .FirstOrDefault(image => image.code == code);
    }

    /// <summary>
    /// Unparented and deactivated before Destroy, so FindInsertedImage stops seeing it at once and
    /// a restore later in the same frame builds a fresh copy instead of finding this one.
    /// </summary>
    private void RemoveInsertedImage(string json)
    {
        InsertedImageUndoInfo info =
            JsonUtility.FromJson<InsertedImageUndoInfo>(json);

        if (info == null)
            return;

        InsertedImageScript image = FindInsertedImage(info.code);
        if (image == null)
            return;

        image.transform.SetParent(null, false);
        image.gameObject.SetActive(false);
        Destroy(image.gameObject);
    }

    /// <summary>
    /// Does nothing if an image with this code already exists, so it never makes a duplicate. A
    /// prefab instance without InsertedImageScript is destroyed immediately.
    /// </summary>
    private void RestoreInsertedImage(string json)
    {
        InsertedImageUndoInfo info =
            JsonUtility.FromJson<InsertedImageUndoInfo>(json);

        if (info == null)
            return;

        InsertedImageScript existing = FindInsertedImage(info.code);
        if (existing != null)
            return;

        GameObject newObj = Instantiate(
            saveManager.InsertedImagePrefab,
            saveManager.InsertedImageParent,
            false
        );

        InsertedImageScript image = newObj.GetComponent<InsertedImageScript>();
        if (image == null)
        {
            Destroy(newObj);
            return;
        }

        image.LoadFromUndoInfo(info);
    }

    private void UndoInsertedImageEdit(string json)
    {
        EditPayload payload =
            JsonUtility.FromJson<EditPayload>(json);

        if (payload == null || string.IsNullOrEmpty(payload.oldData))
            return;

        RestoreInsertedImageState(payload.oldData);
    }

    private void RedoInsertedImageEdit(string json)
    {
        EditPayload payload =
            JsonUtility.FromJson<EditPayload>(json);

        if (payload == null || string.IsNullOrEmpty(payload.newData))
            return;

        RestoreInsertedImageState(payload.newData);
    }

    /// <summary>
    /// Applies the stored state to the existing image, creating one from the prefab first if it has
    /// gone, so an edit can be replayed even after the image was removed.
    /// </summary>
    private void RestoreInsertedImageState(string json)
    {
        InsertedImageUndoInfo info =
            JsonUtility.FromJson<InsertedImageUndoInfo>(json);

        if (info == null)
            return;

        InsertedImageScript image = FindInsertedImage(info.code);

        if (image == null)
        {
            GameObject newObj = Instantiate(
                saveManager.InsertedImagePrefab,
                saveManager.InsertedImageParent,
                false
            );

            image = newObj.GetComponent<InsertedImageScript>();
            if (image == null)
            {
                Destroy(newObj);
                return;
            }
        }

        image.LoadFromUndoInfo(info);
    }

    #endregion
    #region Chamber Move Undo/Redo + Helpers

    /// <summary>
    /// Undo logic for "Move" on a Chamber:
    /// - Restore the old localPosition from prevPosition, then rebuild the connected lines.
    /// </summary>
    private void UndoChamberMove(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            Debug.LogWarning("[Undo][Move] Empty move payload. Skipping.");
            return;
        }

        // New format: multi-chamber move
        if (json.Contains("\"objectCodes\""))
        {
            // Multi-move payloads are recognised by the key objectCodes. Validation checks only
            // the position list for the direction being applied.
            MultiMovePayload multiPayload =
                JsonUtility.FromJson<MultiMovePayload>(json);

            if (!IsValidMultiMovePayload(multiPayload, usePreviousPositions:true))
            {
                Debug.LogWarning("[Undo][Move] Invalid multi-move payload.");
                return;
            }

            ApplyMultiMove(multiPayload, usePreviousPositions: true);
            return;
        }

        // Legacy format: single-chamber move
        MovePayload payload =
            JsonUtility.FromJson<MovePayload>(json);

        if (payload == null || string.IsNullOrWhiteSpace(payload.objectCode))
        {
            Debug.LogWarning($"[Undo][Move] Invalid legacy move payload. Json: {json}");
            return;
        }

        ChamberProperties cp = FindChamberByCode(payload.objectCode);
        if (cp == null)
        {
            Debug.LogWarning($"[Undo][Move] Chamber '{payload.objectCode}' not found.");
            return;
        }

        // The Aco root moves when the chamber belongs to one; otherwise the chamber itself moves.
        Transform moveTransform = ResolveMoveTransform(cp);
        if (moveTransform == null)
            return;

        moveTransform.localPosition = payload.prevPosition;
        // Only this chamber's connected lines are rebuilt; other chambers are not touched.
        var affected = new List<ChamberProperties>();
        affected.Add(cp);
        RebuildLinesForMovedChambers(affected);
    }


    private void RedoChamberMove(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            Debug.LogWarning("[Redo][Move] Empty move payload. Skipping.");
            return;
        }

        // New format: multi-chamber move
        if (json.Contains("\"objectCodes\""))
        {
            MultiMovePayload multiPayload =
                JsonUtility.FromJson<MultiMovePayload>(json);

            if (!IsValidMultiMovePayload(multiPayload, usePreviousPositions: false))
            {
                Debug.LogWarning("[Redo][Move] Invalid multi-move payload.");
                return;
            }

            ApplyMultiMove(multiPayload, usePreviousPositions: false);
            return;
        }

        // Legacy format: single-chamber move
        MovePayload payload =
            JsonUtility.FromJson<MovePayload>(json);

        if (payload == null || string.IsNullOrWhiteSpace(payload.objectCode))
        {
            Debug.LogWarning($"[Redo][Move] Invalid legacy move payload. Json: {json}");
            return;
        }

        ChamberProperties cp = FindChamberByCode(payload.objectCode);
        if (cp == null)
        {
            Debug.LogWarning($"[Redo][Move] Chamber '{payload.objectCode}' not found.");
            return;
        }

        Transform moveTransform = ResolveMoveTransform(cp);
        if (moveTransform == null)
            return;

        moveTransform.localPosition = payload.newPosition;
        var affected = new List<ChamberProperties>();
        affected.Add(cp);
        RebuildLinesForMovedChambers(affected);
    }
    /// <summary>
    /// Requires at least one code and at least as many positions as codes for the chosen direction.
    /// Example: 3 codes with only 2 prevPositions are rejected for undo, while redo with 3
    /// newPositions still applies.
    /// </summary>
    private bool IsValidMultiMovePayload(MultiMovePayload payload, bool usePreviousPositions)
    {
        if (payload == null || payload.objectCodes == null)
            return false;

        var positions = usePreviousPositions
            ? payload.prevPositions
            : payload.newPositions;

        if (positions == null)
            return false;

        if (payload.objectCodes.Count <= 0)
            return false;

        return positions.Count >= payload.objectCodes.Count;
    }

    /// <summary>
    /// Moves each listed chamber, or its Aco root, to its stored position and applies a blind
    /// logical position where flagged, then rebuilds all affected lines in one pass. Missing
    /// chambers are skipped with a warning, and the rest still move.
    /// </summary>
    private void ApplyMultiMove(MultiMovePayload payload, bool usePreviousPositions)
    {
        var positions =
            usePreviousPositions
                ? payload.prevPositions
                : payload.newPositions;

        var blindPositions =
            usePreviousPositions
                ? payload.prevBlindLogicalPositions
                : payload.newBlindLogicalPositions;

        List<ChamberProperties> affectedChambers = new List<ChamberProperties>();

        // After validation, positions.Count is at least objectCodes.Count, so this is the number
        // of codes; Min also guards direct callers.
        int count = Mathf.Min(payload.objectCodes.Count, positions.Count);

        for (int i = 0; i < count; i++)
        {
            string code = payload.objectCodes[i];

            if (string.IsNullOrWhiteSpace(code))
                continue;

            ChamberProperties cp = FindChamberByCode(code);

            if (cp == null)
            {
                Debug.LogWarning($"[Move] Chamber '{code}' not found.");
                continue;
            }

            Transform moveTransform = ResolveMoveTransform(cp);

            if (moveTransform == null)
                continue;

            moveTransform.localPosition = positions[i];

            if (payload.usesBlindLogicalPosition != null &&
                i < payload.usesBlindLogicalPosition.Count &&
                payload.usesBlindLogicalPosition[i] &&
                blindPositions != null &&
                i < blindPositions.Count)
            {
                cp.blindLogicalPosition = blindPositions[i];
                // z is forced to 0 whatever value was stored.
                cp.blindLogicalPosition.z = 0f;
            }

            affectedChambers.Add(cp);
        }

        RebuildLinesForMovedChambers(affectedChambers);
    }

    /// <summary>
    /// Collects connected lines from all moved chambers into sets, so a line shared by two moved
    /// chambers is rebuilt once. They are split into primary and blind lines because blind lines
    /// are rebuilt from the helper points that the primary pass restores.
    /// </summary>
    private void RebuildLinesForMovedChambers(IEnumerable<ChamberProperties> chambers)
    {
        if (chambers == null)
            return;

        HashSet<lineController> primaryLines = new HashSet<lineController>();
        HashSet<lineController> blindLines = new HashSet<lineController>();

        foreach (ChamberProperties chamber in chambers)
        {
            if (chamber == null || chamber.LineControllers == null)
                continue;

            foreach (lineController lineCtrl in chamber.LineControllers)
            {
                if (lineCtrl == null)
                    continue;

                if (lineCtrl.blindline)
                    blindLines.Add(lineCtrl);
                else
                    primaryLines.Add(lineCtrl);
            }
        }

        // 1) Rebuild primary limbs first.
        foreach (lineController lc in primaryLines)
            lc.RebuildGeometryNow(false, false);

        // 2) Restore this set's blind helper points into those fresh limbs.
        foreach (lineController lc in primaryLines)
            lc.RestoreBlindPointVisualPositions();

        // 3) Rebuild blind helper limbs from their newly restored visual positions.
        //    Do not restore blind positions here; that would snap back to stale logical positions.
        foreach (lineController lc in blindLines)
            lc.RebuildGeometryNow(false, false);

        // 4) Final arrow/overlay refresh.
        foreach (lineController lc in primaryLines)
        {
            lc.RefreshArrowsAfterGeometry();
            lc.RefreshOverlaysAfterGeometry();
        }

        foreach (lineController lc in blindLines)
        {
            lc.RefreshArrowsAfterGeometry();
            lc.RefreshOverlaysAfterGeometry();
        }
    }

    /// <summary>
    /// Same choice as GetChamberRoot, returning a transform: the Aco ancestor or self when one
    /// exists, otherwise the chamber.
    /// </summary>
    private Transform ResolveMoveTransform(ChamberProperties chamber)
    {
        if (chamber == null)
            return null;

        AcoScript acoScript = chamber.GetComponentInParent<AcoScript>();

        if (acoScript != null)
            return acoScript.transform;

        return chamber.transform;
    }

    #endregion
    #region ChamberRef Move Undo/Redo

    /// <summary>
    /// Undo logic for "Move" on a chamber's reference text.
    /// Sets the reference text's localPosition back to the old value (prevPosition).
    /// </summary>
    private void UndoChamberRefMove(string json)
    {
        // Moves the chamber's ReferenceText object; referenceName in the payload is not read for
        // chambers.
        MovePayload payload = JsonUtility.FromJson<MovePayload>(json);
        ChamberProperties cp = FindChamberByCode(payload.objectCode);

        if (cp != null && cp.ReferenceText != null)
        {
            cp.ReferenceText.transform.localPosition = payload.prevPosition;
        }
        else
        {
            Debug.LogWarning($"[Undo][ChamberRef] Missing chamber or ReferenceText for '{payload.objectCode}'");
        }
    }

    /// <summary>
    /// Redo logic for "Move" on a chamber's reference text.
    /// Sets localPosition to the new value (newPosition).
    /// </summary>
    private void RedoChamberRefMove(string json)
    {
        MovePayload payload = JsonUtility.FromJson<MovePayload>(json);
        ChamberProperties cp = FindChamberByCode(payload.objectCode);

        if (cp != null && cp.ReferenceText != null)
        {
            cp.ReferenceText.transform.localPosition = payload.newPosition;
        }
        else
        {
            Debug.LogWarning($"[Redo][ChamberRef] Missing chamber or ReferenceText for '{payload.objectCode}'");
        }
    }
    #endregion
    #region Line Ref Move Undo/Redo

    /// <summary>
    /// Undo logic for "Move" on a line's reference text (addressed by name).
    /// Looks up the line by objectCode, finds the bound reference named 'referenceName',
    /// sets its localPosition to prevPosition.
    /// </summary>
    private void UndoLineRefMove(string jsonData)
    {
        // Only the reference bound to the line's first OverlayLine is considered, and only when
        // its object name equals referenceName. Otherwise nothing moves and no warning is logged.
        // The position goes to the ReferenceBox, not to the bound object.
        MovePayload p = JsonUtility.FromJson<MovePayload>(jsonData);
        lineController lc = FindLineByCode(p.objectCode);

        if (lc != null)
        {
            GameObject reference = null;

            // Check if this line's OverlayLine is bound to a reference
            var overlay = lc.GetComponentInChildren<OverlayLine>();
            if (overlay != null && overlay.BindedRef != null &&
                overlay.BindedRef.name == p.referenceName)
            {
                reference = overlay.BindedRef;
            }

            if (reference != null)
            {
                ReferenceScript rs = reference.GetComponent<ReferenceScript>();

                if (rs != null)
                {
                    rs.ReferenceBox.transform.localPosition = p.prevPosition;
                }
                else
                {
                    Debug.LogWarning("Unable to find Reference Script!");
                }
            }
        }
        else
        {
            Debug.LogWarning($"[Undo][LineRef] Line '{p.objectCode}' not found.");
        }
    }

    /// <summary>
    /// Redo logic for "Move" on a line's reference text (addressed by name).
    /// Sets localPosition to newPosition.
    /// </summary>
    private void RedoLineRefMove(string jsonData)
    {
        // Same lookup as UndoLineRefMove, applying newPosition.
        MovePayload p = JsonUtility.FromJson<MovePayload>(jsonData);
        lineController lc = FindLineByCode(p.objectCode);

        if (lc != null)
        {
            GameObject reference = null;

            // Check if this line's OverlayLine is bound to a reference
            var overlay = lc.GetComponentInChildren<OverlayLine>();
            if (overlay != null && overlay.BindedRef != null &&
                overlay.BindedRef.name == p.referenceName)
            {
                reference = overlay.BindedRef;
            }

            if (reference != null)
            {
                ReferenceScript rs = reference.GetComponent<ReferenceScript>();

                if (rs != null)
                {
                    rs.ReferenceBox.transform.localPosition = p.newPosition;
                }
                else
                {
                    Debug.LogWarning("Unable to find Reference Script!");
                }
            }
        }
        else
        {
            Debug.LogWarning($"[Redo][LineRef] Line '{p.objectCode}' not found.");
        }
    }

    #endregion
    #region Rotate Undo/Redo

    /// <summary>
    /// Undo for Rotate. We store old and new rotation in a RotatePayload. 
    /// On undo, we set the object’s rotation back to prevRotation.
    /// </summary>
    private void UndoRotateChamber(string json)

    {
        // Applies prevRotation through SetRotationPreserveReference and then hard-rebuilds every
        // connected line.
        RotatePayload rp = JsonUtility.FromJson<RotatePayload>(json);
        ChamberProperties cp = FindChamberByCode(rp.objectCode);
        if (cp != null)
        {
            cp.SetRotationPreserveReference(rp.prevRotation);
            cp.NotifyConnectedLineGeometry(forceHardRebuild: true);
        }
        else
        {
            Debug.LogWarning($"[Undo][Rotate] Chamber '{rp.objectCode}' not found.");
        }
    }

    /// <summary>
    /// Redo for Rotate. We restore the object’s rotation to newRotation on redo.
    /// </summary>
    private void RedoRotateChamber(string json)
    {
        RotatePayload rp = JsonUtility.FromJson<RotatePayload>(json);
        ChamberProperties cp = FindChamberByCode(rp.objectCode);
        if (cp != null)
        {
            cp.SetRotationPreserveReference(rp.newRotation);
            cp.NotifyConnectedLineGeometry(forceHardRebuild: true);
        }
        else
        {
            Debug.LogWarning($"[Redo][Rotate] Chamber '{rp.objectCode}' not found.");
        }
    }
    #endregion
    #region Reference Undo/Redo (Chamber Items)

    /// <summary>
    /// Undo logic for "Reference" on a chamber:
    ///  - Reapply the old text (prevText) to the chamber's relevant TMP_InputField,
    ///    either "Reference" or "IL" (Invert Level) depending on fieldType.
    ///  - Also refresh the UI visibility (ReferenceText, Borders) 
    ///    since we artificially set .text without triggering onEndEdit.
    /// </summary>
    private void UndoChamberReference(string json)
    {
        // Writes the old Reference or IL text with SetTextWithoutNotify, so the field's
        // onValueChanged listeners do not run, and sets the matching previous value on
        // textProperties.
        TextPayload p = JsonUtility.FromJson<TextPayload>(json);
        ChamberProperties cp = FindChamberByCode(p.objectCode);
        if (cp == null)
        {
            Debug.LogWarning($"[Undo][Reference] Chamber '{p.objectCode}' not found.");
            return;
        }

        // Apply the old text:
        if (p.fieldType == "Reference" && cp.ReferenceInputField != null)
        {
            string prevText = p.prevText ?? string.Empty;
            cp.ReferenceInputField.SetTextWithoutNotify(prevText);
            if (cp.textProperties != null)
            {
                cp.textProperties.previousRef = prevText;
            }
        }
        else if (p.fieldType == "IL" && cp.ILInputField != null)
        {
            string prevText = p.prevText ?? string.Empty;
            cp.ILInputField.SetTextWithoutNotify(prevText);
            if (cp.textProperties != null)
            {
                cp.textProperties.previousIL = prevText;
            }
        }
        else
        {
            Debug.LogWarning($"[Undo][Reference] Unknown fieldType '{p.fieldType}' or field is null.");
            return;
        }

        // The reference label is shown when either field has non-whitespace text after the
        // restore. Example: Reference restored to empty while IL still holds a value keeps it
        // shown; both blank hides it.
        bool hasText = !string.IsNullOrWhiteSpace(cp.ReferenceInputField.text) ||
                       !string.IsNullOrWhiteSpace(cp.ILInputField.text);

        cp.ReferenceText?.SetActive(hasText);
        // The borders are hidden after the restore, whatever the text.
        cp.Borders?.SetActive(false);
        cp.textProperties?.ResizeRectTransform(waitForEndOfFrame: true);
        cp.textProperties?.UpdateReferenceLeader();
    }

    /// <summary>
    /// Redo logic for "Reference" on a chamber:
    ///  - Reapply the new text (newText) to the relevant TMP_InputField.
    ///  - Refresh UI visibility to show/hide the reference.
    /// </summary>
    private void RedoChamberReference(string json)
    {
        TextPayload p = JsonUtility.FromJson<TextPayload>(json);
        ChamberProperties cp = FindChamberByCode(p.objectCode);
        if (cp == null)
        {
            Debug.LogWarning($"[Redo][Reference] Chamber '{p.objectCode}' not found.");
            return;
        }

        // Apply the new text:
        if (p.fieldType == "Reference" && cp.ReferenceInputField != null)
        {
            string newText = p.newText ?? string.Empty;
            cp.ReferenceInputField.SetTextWithoutNotify(newText);
            if (cp.textProperties != null)
            {
                cp.textProperties.previousRef = newText;
            }
        }
        else if (p.fieldType == "IL" && cp.ILInputField != null)
        {
            string newText = p.newText ?? string.Empty;
            cp.ILInputField.SetTextWithoutNotify(newText);
            if (cp.textProperties != null)
            {
                cp.textProperties.previousIL = newText;
            }
        }
        else
        {
            Debug.LogWarning($"[Redo][Reference] Unknown fieldType '{p.fieldType}' or field is null.");
            return;
        }

        bool hasText = !string.IsNullOrWhiteSpace(cp.ReferenceInputField.text) ||
                       !string.IsNullOrWhiteSpace(cp.ILInputField.text);

        cp.ReferenceText?.SetActive(hasText);
        cp.Borders?.SetActive(false);
        cp.textProperties?.ResizeRectTransform(waitForEndOfFrame: true);
        cp.textProperties?.UpdateReferenceLeader();
    }

    #endregion
    #region Reference Undo/Redo (Line Items)

    /// <summary>
    /// Undo logic for "Reference" on a Line (specific reference by name).
    /// Restores old size/material/length in the matching ref. Then ensures UI fully closed.
    /// </summary>
    private void UndoLineReference(string jsonData)
    {
        StartCoroutine(UndoLineReference_Coroutine(jsonData));
    }
    private IEnumerator UndoLineReference_Coroutine(string jsonData)
    {
        lineReferencePayload p = JsonUtility.FromJson<lineReferencePayload>(jsonData);

        ReferenceScript referenceScript = null;

        // Retry up to 3 frames for the line + reference to exist
        int attempt = 0;
        // Waits one frame before each search, for up to three frames, so a reference found on the
        // first try is still applied one frame late. Example: a match on the second attempt means
        // two frames have passed.
        while (attempt < 3 && referenceScript == null)
        {
            yield return null;
            referenceScript = FindReferenceScript(p.objectCode, p.referenceName);
            attempt++;
        }

        if (referenceScript == null)
        {
            Debug.LogWarning($"[Undo][Reference] Unable to find Reference '{p.referenceName}' after retries.");
            yield break;
        }

        referenceScript.Size = p.prevSize;
        referenceScript.Material = p.prevMaterial;
        referenceScript.Length = p.prevLength;
        referenceScript.UpdateReferences(liveUpdateUndoAction: false);

        // Store after they are set
        referenceScript.prevSize = p.prevSize;
        referenceScript.prevMaterial = p.prevMaterial;
        referenceScript.prevLength = p.prevLength;

        LinePropertiesManager linePM =
            UnityEngine.Object.FindFirstObjectByType<LinePropertiesManager>();

        linePM?.CloseLineProperties();
    }

    /// <summary>
    /// Redo logic for "Reference":
    ///  - Restores the "new" values from the payload, updates the references again, closes UI.
    /// </summary>
    private void RedoLineReference(string jsonData)
    {
        StartCoroutine(RedoLineReference_Coroutine(jsonData));
    }

    private IEnumerator RedoLineReference_Coroutine(string jsonData)
    {
        lineReferencePayload p = JsonUtility.FromJson<lineReferencePayload>(jsonData);

        ReferenceScript referenceScript = null;

        int attempt = 0;
        while (attempt < 3 && referenceScript == null)
        {
            yield return null;
            referenceScript = FindReferenceScript(p.objectCode, p.referenceName);
            attempt++;
        }

        if (referenceScript == null)
        {
            Debug.LogWarning($"[Redo][Reference] Unable to find Reference '{p.referenceName}' after retries.");
            yield break;
        }

        referenceScript.Size = p.newSize;
        referenceScript.Material = p.newMaterial;
        referenceScript.Length = p.newLength;
        referenceScript.UpdateReferences(liveUpdateUndoAction: false);

        referenceScript.prevSize = p.newSize;
        referenceScript.prevMaterial = p.newMaterial;
        referenceScript.prevLength = p.newLength;

        LinePropertiesManager linePM = UnityEngine.Object.FindFirstObjectByType<LinePropertiesManager>();
        linePM?.CloseLineProperties();
    }

    /// <summary>
    /// Checks the first ReferenceScript under every OverlayLine of the line, inactive ones
    /// included, and matches on the GameObject name. The move and style handlers use only the bound
    /// reference of the first OverlayLine.
    /// </summary>
    private ReferenceScript FindReferenceScript(string lineCode, string referenceName)
    {
        lineController lc = FindLineByCode(lineCode);
        if (lc == null)
            return null;

        // Reference is a child of OverlayLine, which is a child of lineController
        foreach (OverlayLine ol in lc.GetComponentsInChildren<OverlayLine>(true))
        {
            ReferenceScript rs = ol.GetComponentInChildren<ReferenceScript>(true);
            if (rs != null && rs.gameObject.name == referenceName)
                return rs;
        }

        return null;
    }
    #endregion
    #region Style Undo/Redo (Line References)

    /// <summary>
    /// Line-references-specific Undo for style changes. 
    /// Restores the old font and highlight style and syncs the reference's stored state.
    /// </summary>
    private void UndoLineRefStyle(string jsonData)
    {
        // Finds the reference as UndoLineRefMove does, writes the old font style, size, colour and
        // highlight straight to the PipeReference text and its Image, and copies them into the
        // ReferenceScript's prev fields so those fields match what is shown.
        TextStylePayload p = JsonUtility.FromJson<TextStylePayload>(jsonData);
        lineController lc = FindLineByCode(p.objectCode);

        if (lc == null)
        {
            Debug.LogWarning($"[Undo][LineRef][Style] Line '{p.objectCode}' not found.");
            return;
        }

        var overlay = lc.GetComponentInChildren<OverlayLine>();
        GameObject reference = overlay?.BindedRef;
        // A bound reference with a different name counts as not found.
        if (reference != null && reference.name != p.referenceName)
            reference = null;

        if (reference == null)
        {
            Debug.LogWarning($"[Undo][LineRef][Style] Reference segment '{p.referenceName}' not found.");
            return;
        }

        ReferenceScript rs = reference.GetComponent<ReferenceScript>();

        if (rs == null)
        {
            Debug.LogWarning("Unable to find ReferenceScript on segment!");
            return;
        }

        // Revert TMP style to old
        TMP_Text tmp = rs.PipeReference.textComponent;
        UnityEngine.UI.Image highlightImg = rs.PipeReference.GetComponent<UnityEngine.UI.Image>();

        tmp.fontStyle = p.prevFontStyles;
        tmp.fontSize = p.prevFontSize;
        tmp.color = p.prevFontColor;

        highlightImg.enabled = p.prevHighlightEnabled;
        highlightImg.color = p.prevHighlightColor;

        // Sync the internal "prev" fields
        rs.prevFontStyles = p.prevFontStyles;
        rs.prevFontSize = p.prevFontSize;
        rs.prevFontColor = p.prevFontColor;
        rs.prevHighlightActive = p.prevHighlightEnabled;
        rs.prevHighlightColor = p.prevHighlightColor;

        rs.ResizeRectTransform(forceRebuild: false);
    }

    private void RedoLineRefStyle(string jsonData)
    {
        TextStylePayload p = JsonUtility.FromJson<TextStylePayload>(jsonData);
        lineController lc = FindLineByCode(p.objectCode);

        if (lc == null)
        {
            Debug.LogWarning($"[Redo][LineRef][Style] Line '{p.objectCode}' not found.");
            return;
        }

        var overlay = lc.GetComponentInChildren<OverlayLine>();
        GameObject reference = overlay?.BindedRef;
        if (reference != null && reference.name != p.referenceName)
            reference = null;

        if (reference == null)
        {
            Debug.LogWarning($"[Redo][LineRef][Style] Reference segment '{p.referenceName}' not found.");
            return;
        }

        ReferenceScript rs = reference.GetComponent<ReferenceScript>();

        if (rs == null)
        {
            Debug.LogWarning("Unable to find ReferenceScript on segment!");
            return;
        }

        // Apply TMP style to new
        TMP_Text tmp = rs.PipeReference.textComponent;
        UnityEngine.UI.Image highlightImg = rs.PipeReference.GetComponent<UnityEngine.UI.Image>();

        tmp.fontStyle = p.newFontStyles;
        tmp.fontSize = p.newFontSize;
        tmp.color = p.newFontColor;

        highlightImg.enabled = p.newHighlightEnabled;
        highlightImg.color = p.newHighlightColor;

        // Sync the internal states
        rs.prevFontStyles = p.newFontStyles;
        rs.prevFontSize = p.newFontSize;
        rs.prevFontColor = p.newFontColor;
        rs.prevHighlightActive = p.newHighlightEnabled;
        rs.prevHighlightColor = p.newHighlightColor;

        rs.ResizeRectTransform(forceRebuild: false);
    }
    #endregion
    #region Style Undo/Redo (Chamber References)
    /// <summary>
    /// Chamber-specific Undo for style changes.
    /// </summary>
    private void UndoChamberRefStyle(string jsonData)
    {
        // Any fieldType other than "Reference" selects the IL field. The highlight image is the
        // chamber's shared HighlightBackground, so both fields use the same image.
        TextStylePayload p = JsonUtility.FromJson<TextStylePayload>(jsonData);
        ChamberProperties cp = FindChamberByCode(p.objectCode);

        if (cp == null)
        {
            Debug.LogWarning($"[Undo][Chamber][Style] Chamber '{p.objectCode}' not found.");
            return;
        }

        // Decide which TMP_InputField
        TMP_InputField reference = (p.fieldType == "Reference")
            ? cp.ReferenceInputField
            : cp.ILInputField;

        if (reference == null)
        {
            Debug.LogWarning($"[Undo][Chamber][Style] Field '{p.fieldType}' on '{p.objectCode}' is null.");
            return;
        }

        // Revert TMP style to old
        TMP_Text tmp = reference.textComponent;
        UnityEngine.UI.Image highlightImg = cp.textProperties.HighlightBackground.GetComponent<UnityEngine.UI.Image>();

        tmp.fontStyle = p.prevFontStyles;
        tmp.fontSize = p.prevFontSize;
        tmp.color = p.prevFontColor;

        highlightImg.enabled = p.prevHighlightEnabled;
        highlightImg.color = p.prevHighlightColor;

        // Sync the "PropertiesScript" memory, so that if the user
        // immediately opens the PropertiesUI, it shows the updated style
        PropertiesScript ps = reference.transform.parent.parent.GetComponent<PropertiesScript>();
        // PropertiesScript is taken from the input field's grandparent. Font values are stored for
        // each field separately, while one highlight colour is shared by both.
        if (ps != null)
        {
            if (p.fieldType == "Reference")
            {
                ps.prevRefFontStyles = p.prevFontStyles;
                ps.prevRefFontSize = p.prevFontSize;
                ps.prevRefFontColor = p.prevFontColor;
            }
            else
            {
                ps.prevILFontStyles = p.prevFontStyles;
                ps.prevILFontSize = p.prevFontSize;
                ps.prevILFontColor = p.prevFontColor;
            }
            ps.prevHighlightColor = p.prevHighlightColor;

            ps.ResizeRectTransform(waitForEndOfFrame: false);
        }
    }

    /// <summary>
    /// Chamber-specific Redo for style changes.
    /// </summary>
    private void RedoChamberRefStyle(string jsonData)
    {
        TextStylePayload p = JsonUtility.FromJson<TextStylePayload>(jsonData);
        ChamberProperties cp = FindChamberByCode(p.objectCode);

        if (cp == null)
        {
            Debug.LogWarning($"[Redo][Chamber][Style] Chamber '{p.objectCode}' not found.");
            return;
        }

        TMP_InputField reference = (p.fieldType == "Reference")
            ? cp.ReferenceInputField
            : cp.ILInputField;

        if (reference == null)
        {
            Debug.LogWarning($"[Redo][Chamber][Style] Field '{p.fieldType}' on '{p.objectCode}' is null.");
            return;
        }

        // Apply TMP style to new
        TMP_Text tmp = reference.textComponent;
        UnityEngine.UI.Image highlightImg = cp.textProperties.HighlightBackground.GetComponent<UnityEngine.UI.Image>();

        tmp.fontStyle = p.newFontStyles;
        tmp.fontSize = p.newFontSize;
        tmp.color = p.newFontColor;

        highlightImg.enabled = p.newHighlightEnabled;
        highlightImg.color = p.newHighlightColor;

        PropertiesScript ps = reference.transform.parent.parent.GetComponent<PropertiesScript>();
        if (ps != null)
        {
            if (p.fieldType == "Reference")
            {
                ps.prevRefFontStyles = p.newFontStyles;
                ps.prevRefFontSize = p.newFontSize;
                ps.prevRefFontColor = p.newFontColor;
            }
            else
            {
                ps.prevILFontStyles = p.newFontStyles;
                ps.prevILFontSize = p.newFontSize;
                ps.prevILFontColor = p.newFontColor;
            }
            ps.prevHighlightColor = p.newHighlightColor;

            ps.ResizeRectTransform(waitForEndOfFrame: false);
        }
    }
    #endregion
}
