using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A small window showing a close view of a target (a chamber whose attach point is being chosen).
/// A preview camera renders into a texture shown by the window's RawImage and follows the target:
/// the main view frames the whole target, otherwise a fixed close-up around it. The window can sit
/// beside the object that triggered it, on a side chosen at random among those that keep it on the
/// screen.
/// </summary>
public class PreviewWindowManager : MonoBehaviour
{
    [Header("Window")]
    public RectTransform previewWindow;
    public RawImage previewImage;

    [Header("Camera")]
    public Camera previewCamera;
    public int textureSize = 256;

    /// <summary>
    /// The main view shows the target's larger side times this.
    /// </summary>
    [Header("Framing")]
    public float mainPadding = 1.5f;
    /// <summary>
    /// Half-height, in world units, of the close-up view.
    /// </summary>
    public float closeUpSize = 10f;
    /// <summary>
    /// Distance from the trigger to the window's centre, along each axis.
    /// </summary>
    public Vector2 triggerOffset = new Vector2(140f, 140f);

    public bool isActive { get; private set; }

    private Transform target;
    private Transform trigger;
    private bool mainView;
    private bool placeByTrigger;
    private Vector2 triggerSide = Vector2.one;
    private RenderTexture renderTexture;
    private readonly System.Random random = new System.Random();

    private void Start()
    {
        if (!isActive)
            SetWindowVisible(false);
    }

    private void LateUpdate()
    {
        if (!isActive) return;

        if (target == null)
        {
            StopPreviewWindow(null);
            return;
        }

        FrameTarget();
        PlaceWindow();
    }

    private void OnDestroy()
    {
        // Destroying the render texture also frees its memory.
        if (renderTexture != null)
            Destroy(renderTexture);
    }

    /// <summary>
    /// Opens the window on a target. main frames the whole target; RandomTriggerPos puts the
    /// window beside trigger instead of at its own place.
    /// </summary>
    public void StartPreviewWindow(Transform target, bool main, Transform trigger, bool RandomTriggerPos)
    {
        if (renderTexture == null)
        {
            renderTexture = new RenderTexture(textureSize, textureSize, 16);
            previewCamera.targetTexture = renderTexture;
            previewImage.texture = renderTexture;
        }

        isActive = true;
        SetWindowVisible(true);
        SetPreviewTarget(target, main, trigger, RandomTriggerPos);
    }

    /// <summary>
    /// Points the open window at another target. A new trigger side is drawn only when the trigger
    /// changes, so the window does not jump while the same object keeps it open.
    /// </summary>
    public void SetPreviewTarget(Transform target, bool main, Transform trigger, bool RandomTriggerPos)
    {
        bool newTrigger = trigger != this.trigger;

        this.target = target;
        this.trigger = trigger;
        mainView = main;
        placeByTrigger = RandomTriggerPos;

        if (placeByTrigger && newTrigger)
            ChooseTriggerSide();

        if (!isActive || target == null) return;

        FrameTarget();
        PlaceWindow();
    }

    /// <summary>
    /// Closes the window when it shows the given target (or for any target when null is given),
    /// so a chamber only closes its own preview.
    /// </summary>
    public void StopPreviewWindow(Transform target)
    {
        if (!isActive) return;
        if (target != null && this.target != null && target != this.target) return;

        isActive = false;
        this.target = null;
        trigger = null;
        SetWindowVisible(false);
    }

    private void SetWindowVisible(bool visible)
    {
        if (previewWindow != null)
            previewWindow.gameObject.SetActive(visible);

        if (previewCamera != null)
            previewCamera.enabled = visible;
    }

    /// <summary>
    /// Centres the camera on the target. The main view is sized to the target's rect, so a
    /// 20-unit chamber with padding 1.5 gives a half-height of 15.
    /// </summary>
    private void FrameTarget()
    {
        Vector3 position = target.position;
        position.z = previewCamera.transform.position.z;
        previewCamera.transform.position = position;

        float size = closeUpSize;
        RectTransform rect = target as RectTransform;
        if (mainView && rect != null)
        {
            Vector3[] corners = new Vector3[4];
            rect.GetWorldCorners(corners);
            float width = Vector3.Distance(corners[0], corners[3]);
            float height = Vector3.Distance(corners[0], corners[1]);
            size = Mathf.Max(width, height) * 0.5f * mainPadding;
        }

        previewCamera.orthographicSize = Mathf.Max(size, 0.01f);
    }

    private void PlaceWindow()
    {
        if (!placeByTrigger || trigger == null || previewWindow == null) return;

        Vector3 position = trigger.position + new Vector3(triggerOffset.x * triggerSide.x, triggerOffset.y * triggerSide.y, 0f);
        position.z = previewWindow.position.z;
        previewWindow.position = position;
    }

    /// <summary>
    /// Picks at random one of the four diagonal sides of the trigger on which the whole window
    /// stays on the screen; when none fits, the side facing the screen's centre.
    /// </summary>
    private void ChooseTriggerSide()
    {
        if (trigger == null) return;

        Vector2[] sides = { new Vector2(1f, 1f), new Vector2(-1f, 1f), new Vector2(1f, -1f), new Vector2(-1f, -1f) };
        Vector2 half = previewWindow != null ? previewWindow.rect.size * 0.5f : Vector2.zero;
        Vector3 origin = trigger.position;

        List<Vector2> fitting = new List<Vector2>();
        foreach (Vector2 side in sides)
        {
            float x = origin.x + triggerOffset.x * side.x;
            float y = origin.y + triggerOffset.y * side.y;
            if (x - half.x >= 0f && x + half.x <= Screen.width && y - half.y >= 0f && y + half.y <= Screen.height)
                fitting.Add(side);
        }

        if (fitting.Count > 0)
        {
            triggerSide = fitting[random.Next(fitting.Count)];
            return;
        }

        triggerSide = new Vector2(origin.x < Screen.width * 0.5f ? 1f : -1f, origin.y < Screen.height * 0.5f ? 1f : -1f);
    }
}
