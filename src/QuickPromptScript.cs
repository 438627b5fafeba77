using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The quick prompts: small pop-up hints around the interface. HideAllPrompts closes every one.
/// </summary>
public class QuickPromptScript : MonoBehaviour
{
    [SerializeField] private List<GameObject> prompts = new List<GameObject>();

    public void HideAllPrompts()
    {
        foreach (GameObject prompt in prompts)
        {
            if (prompt != null && prompt.activeSelf)
                prompt.SetActive(false);
        }
    }
}
