/*
 * Holds one picture placed on the drawing and converts its state to and from two records:
 * InsertedImageInfo for the saved file, with the Base64 bytes inline, and InsertedImageUndoInfo
 * for undo, holding an ActionManager.ImageUndoCache id instead of the bytes. Both restore paths
 * end in ApplyState, which sets the transform, size, opacity, lock and flips and reserves the
 * sorting order with SaveBuildManager. To record an edit, a caller stores SaveUndoData in
 * prevImageData before the change and then calls RecordImageEditAction after it.
 */
using DataModels;
using SaveBuildManagerNamespace;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// A picture placed on the drawing. It keeps its image as Base64 (saved inside the drawing), its
/// opacity, flips, lock and sorting order, and records its transform edits through the undo cache.
/// </summary>
public class InsertedImageScript : MonoBehaviour, IPointerClickHandler
{
    public string code;
    public string imageName;
    public RawImage image;

    public bool locked;
    public bool flipHorizontal;
    public bool flipVertical;
    public int sortingOrder;

    /// <summary>Snapshot taken before a transform edit; RecordImageEditAction compares against it.</summary>
    public string prevImageData;

    private string imageBase64 = "";

    private void Awake()
    {
        // A code is only generated when none was set beforehand; ApplyState can still replace it
        // later with a saved code.
        if (string.IsNullOrEmpty(code))
            code = SaveBuildManager.NewCode();
        if (image == null)
            image = GetComponent<RawImage>();
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        // Locked images ignore clicks, so clicking them never selects them.
        if (!locked)
            SaveBuildManager.SelectElement(gameObject);
    }

    /// <summary>Width over height of the picture, or 0 without one.</summary>
    public float ImageAspectRatio
    {
        get
        {
            Texture texture = image != null ? image.texture : null;
            // The zero-height check avoids a division by zero; an 800 by 400 texture gives 2.
            if (texture == null || texture.height == 0)
                return 0f;
            return (float)texture.width / texture.height;
        }
    }

    /// <summary>
    /// With no RawImage the image counts as fully opaque.
    /// </summary>
    public float Opacity => image != null ? image.color.a : 1f;

    /// <summary>Shows a picture given as Base64 PNG/JPEG bytes.</summary>
    public void SetImageData(string name, string base64)
    {
        imageName = name;
        // Null is stored as an empty string, so save and undo records never carry null for the
        // image.
        imageBase64 = base64 ?? "";
        if (image != null)
            image.texture = SaveBuildManager.TextureFromBase64(imageBase64);
    }

    public void SetOpacity(float opacity)
    {
        if (image == null)
            return;
        Color c = image.color;
        // Out-of-range values are clamped: 1.5 becomes 1 and -0.2 becomes 0.
        c.a = Mathf.Clamp01(opacity);
        image.color = c;
    }

    public void SetFlip(bool horizontal, bool vertical)
    {
        flipHorizontal = horizontal;
        flipVertical = vertical;
        if (image != null)
        {
            // A negative width or height with its origin at 1 samples the texture backwards;
            // horizontal only gives (1, 0, -1, 1), which mirrors left to right.
            image.uvRect = new Rect(horizontal ? 1f : 0f, vertical ? 1f : 0f,
                horizontal ? -1f : 1f, vertical ? -1f : 1f);
        }
    }

    public InsertedImageInfo GetSaveInfo()
    {
        RectTransform rect = GetComponent<RectTransform>();
        // The position is local, but the rotation is the world rotation's Euler angles.
        return new InsertedImageInfo(code, imageName, imageBase64, transform.localPosition, rect.sizeDelta,
            transform.rotation.eulerAngles, Opacity, sortingOrder, locked, flipHorizontal, flipVertical);
    }

    public void LoadFromSaveInfo(InsertedImageInfo info)
    {
        SetImageData(info.imageName, info.imageBase64);
        ApplyState(info.code, info.position, info.size, info.rotation, info.opacity, info.sortingOrder,
            info.locked, info.flipHorizontal, info.flipVertical);
    }

    public InsertedImageUndoInfo GetUndoInfo()
    {
        RectTransform rect = GetComponent<RectTransform>();
        return new InsertedImageUndoInfo
        {
            code = code,
            imageName = imageName,
            imageAssetId = ActionManager.ImageUndoCache.Store(imageBase64),
            position = transform.localPosition,
            size = rect.sizeDelta,
            rotation = transform.rotation.eulerAngles,
            opacity = Opacity,
            sortingOrder = sortingOrder,
            locked = locked,
            flipHorizontal = flipHorizontal,
            flipVertical = flipVertical
        };
    }

    /// <summary>Restores an undo state; an image rebuilt from an (inactive) template is shown.</summary>
    public void LoadFromUndoInfo(InsertedImageUndoInfo info)
    {
        if (!gameObject.activeSelf)
            gameObject.SetActive(true);

        string base64 = ActionManager.ImageUndoCache.Get(info.imageAssetId);
        // The texture is only decoded again when the bytes differ or nothing is shown; otherwise
        // only the name is updated.
        if (base64 != imageBase64 || image == null || image.texture == null)
            SetImageData(info.imageName, base64);
        else
            imageName = info.imageName;

        ApplyState(info.code, info.position, info.size, info.rotation, info.opacity, info.sortingOrder,
            info.locked, info.flipHorizontal, info.flipVertical);
    }

    private void ApplyState(string savedCode, Vector3 position, Vector2 size, Vector3 rotation, float opacity,
        int order, bool isLocked, bool flipH, bool flipV)
    {
        // An empty saved code keeps the current one.
        code = string.IsNullOrEmpty(savedCode) ? code : savedCode;
        // The z value is always reset to 0, whatever the record holds.
        transform.localPosition = new Vector3(position.x, position.y, 0f);
        transform.rotation = Quaternion.Euler(rotation);
        RectTransform rect = GetComponent<RectTransform>();
        // A zero size is treated as absent and leaves the current size in place.
        if (rect != null && size != Vector2.zero)
            rect.sizeDelta = size;
        SetOpacity(opacity);
        sortingOrder = order;
        locked = isLocked;
        SetFlip(flipH, flipV);
        // The restored order is reported to SaveBuildManager so that later images are not given an
        // order that is already in use.
        SaveBuildManager.ReserveSortingOrder(order);
    }

    public string SaveUndoData()
    {
        return JsonUtility.ToJson(GetUndoInfo());
    }

    public void RecordImageEditAction(string actionName)
    {
        SaveBuildManager.RecordEdit(actionName, "InsertedImage", prevImageData, SaveUndoData());
        // Clearing the snapshot means the next edit needs a fresh prevImageData taken before it.
        prevImageData = null;
    }
}
