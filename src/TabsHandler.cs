using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The side tabs (view layers, grid settings, text preset, reference map). Each tab has a button in
/// the default tab bar and one in the compact bar; the layout decides which bar is in use. Only the
/// tabs made visible by SetTabVisibility are shown, in the bar of the current layout.
/// </summary>
public class TabsHandler : MonoBehaviour
{
    public enum TabType { ViewLayers, GridSettings, TextPreset, ReferenceMap }

    [Serializable]
    public class Tab
    {
        public TabType type;
        public GameObject defaultTab;
        public GameObject compactTab;
    }

    public List<Tab> tabs = new List<Tab>();

    public bool isCompact;

    private readonly HashSet<TabType> visibleTabs = new HashSet<TabType>
    {
        TabType.ViewLayers, TabType.GridSettings, TabType.TextPreset, TabType.ReferenceMap
    };

    private void Start()
    {
        ApplyVisibility();
    }

    public void SetModeCompact(bool compact)
    {
        isCompact = compact;
        ApplyVisibility();
    }

    /// <summary>
    /// Shows exactly the given tabs and hides the others.
    /// </summary>
    public void SetTabVisibility(params TabType[] visible)
    {
        visibleTabs.Clear();
        if (visible != null)
        {
            foreach (TabType type in visible)
                visibleTabs.Add(type);
        }
        ApplyVisibility();
    }

    private void ApplyVisibility()
    {
        foreach (Tab tab in tabs)
        {
            if (tab == null) continue;

            bool shown = visibleTabs.Contains(tab.type);
            SetActive(tab.defaultTab, shown && !isCompact);
            SetActive(tab.compactTab, shown && isCompact);
        }
    }

    private static void SetActive(GameObject go, bool on)
    {
        if (go != null && go.activeSelf != on)
            go.SetActive(on);
    }
}
