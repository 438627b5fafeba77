using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The top bar's drop-down menus (File, Edit, View, Help): its button opens a menu and closes the
/// one open before; pressing it again closes it. activeMenu is the menu open now.
/// </summary>
public class MenuScript : MonoBehaviour
{
    public enum MenuType
    {
        None,
        File,
        Edit,
        View,
        Help
    }

    public MenuType activeMenu = MenuType.None;

    [Header("Menu Buttons")]
    [SerializeField] private Button fileButton;
    [SerializeField] private Button editButton;
    [SerializeField] private Button viewButton;
    [SerializeField] private Button helpButton;

    [Header("Menus")]
    [SerializeField] private GameObject fileMenu;
    [SerializeField] private GameObject editMenu;
    [SerializeField] private GameObject viewMenu;
    [SerializeField] private GameObject helpMenu;

    void Start()
    {
        if (fileButton != null) fileButton.onClick.AddListener(() => ToggleMenu(MenuType.File));
        if (editButton != null) editButton.onClick.AddListener(() => ToggleMenu(MenuType.Edit));
        if (viewButton != null) viewButton.onClick.AddListener(() => ToggleMenu(MenuType.View));
        if (helpButton != null) helpButton.onClick.AddListener(() => ToggleMenu(MenuType.Help));
    }

    GameObject GetMenu(MenuType type)
    {
        switch (type)
        {
            case MenuType.File: return fileMenu;
            case MenuType.Edit: return editMenu;
            case MenuType.View: return viewMenu;
            case MenuType.Help: return helpMenu;
            default: return null;
        }
    }

    /// <summary>Opens the menu, or closes it when it is the one already open.</summary>
    void ToggleMenu(MenuType type)
    {
        GameObject menu = GetMenu(type);
        if (activeMenu == type && menu != null && menu.activeSelf)
        {
            CloseMenu(type);
            return;
        }
        OpenMenu(type);
    }

    void OpenMenu(MenuType type)
    {
        if (activeMenu != MenuType.None && activeMenu != type)
            CloseMenu(activeMenu);

        GameObject menu = GetMenu(type);
        if (menu == null)
            return;

        menu.SetActive(true);
        activeMenu = type;
    }

    public void CloseMenu(MenuType type)
    {
        GameObject menu = GetMenu(type);
        if (menu != null)
            menu.SetActive(false);

        if (activeMenu == type)
            activeMenu = MenuType.None;
    }
}
