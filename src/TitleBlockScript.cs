using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The drawing's title block: a column of blocks, each a header and a content field, made from the
/// block template under TitleblockParent.
/// </summary>
public class TitleBlockScript : MonoBehaviour
{
    private UIServiceHub app;

    public GameObject TitleblockParent;
    [SerializeField] private GameObject blockPrefab;
    [SerializeField] private float blockSpacing = 4f;

    private UIServiceHub App
    {
        get
        {
            if (app == null)
                app = GlobalRefs.IsReady ? GlobalRefs.App : FindFirstObjectByType<UIServiceHub>();
            return app;
        }
    }

    /// <summary>Removes every block.</summary>
    public void DestroyBlocks()
    {
        if (TitleblockParent == null)
            return;

        List<GameObject> blocks = new List<GameObject>();
        foreach (Transform block in TitleblockParent.transform)
            blocks.Add(block.gameObject);

        // Blocks leave the parent at once, so blocks added in the same frame are the only ones left.
        foreach (GameObject block in blocks)
        {
            block.transform.SetParent(null, false);
            Destroy(block);
        }
    }

    /// <summary>
    /// Adds a block with the header and content text under the others. markUnsaved marks the
    /// drawing as changed (loading passes false).
    /// </summary>
    public GameObject ImportBlock(string header, string content, bool markUnsaved)
    {
        if (TitleblockParent == null || blockPrefab == null)
            return null;

        int index = TitleblockParent.transform.childCount;
        GameObject block = Instantiate(blockPrefab, TitleblockParent.transform);
        block.name = "Block" + (index + 1);
        block.SetActive(true);

        RectTransform rect = block.GetComponent<RectTransform>();
        if (rect != null)
            rect.anchoredPosition = new Vector2(0f, -index * (rect.sizeDelta.y + blockSpacing));

        BlockScript script = block.GetComponent<BlockScript>();
        if (script != null)
            script.SetTexts(header, content);

        if (markUnsaved && App != null && App.saveManager != null)
            App.saveManager.hasUnsavedChanges = true;

        return block;
    }
}
