using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The Undo and Redo buttons: each click steps the ActionManager's history, and each button is
/// interactable only while there is something to undo or redo. TryBind is safe to call more than
/// once; it binds to the current ActionManager the first time it exists.
/// </summary>
public class UndoRedoButtonScript : MonoBehaviour
{
    public Button UndoButton;
    public Button RedoButton;

    private ActionManager boundManager;

    private void Start()
    {
        TryBind();
        Refresh();
    }

    public void TryBind()
    {
        ActionManager manager = ActionManager.Instance;
        if (manager == null || manager == boundManager) return;

        Unbind();
        boundManager = manager;

        if (UndoButton != null) UndoButton.onClick.AddListener(OnUndoClicked);
        if (RedoButton != null) RedoButton.onClick.AddListener(OnRedoClicked);
        boundManager.OnHistoryChanged += Refresh;

        Refresh();
    }

    private void Unbind()
    {
        if (boundManager == null) return;

        if (UndoButton != null) UndoButton.onClick.RemoveListener(OnUndoClicked);
        if (RedoButton != null) RedoButton.onClick.RemoveListener(OnRedoClicked);
        boundManager.OnHistoryChanged -= Refresh;
        boundManager = null;
    }

    private void OnDestroy()
    {
        Unbind();
    }

    private void OnUndoClicked()
    {
        if (boundManager != null && boundManager.CanUndo)
            boundManager.Undo();
    }

    private void OnRedoClicked()
    {
        if (boundManager != null && boundManager.CanRedo)
            boundManager.Redo();
    }

    private void Refresh()
    {
        bool canUndo = boundManager != null && boundManager.CanUndo;
        bool canRedo = boundManager != null && boundManager.CanRedo;

        if (UndoButton != null) UndoButton.interactable = canUndo;
        if (RedoButton != null) RedoButton.interactable = canRedo;
    }
}
