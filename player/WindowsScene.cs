// The player's scene data for the key-bound jobs and the windows the menus open: the building panel's category
// buttons, the settings window's tabs and the main menu's windows (the HUD's canvas and the camera's selection
// blitter are in the game scene's builder).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static partial class SceneBuilders
{
    private static readonly Dictionary<string, Func<GameObject, object>> s_windowsSceneData = new Dictionary<string, Func<GameObject, object>>
    {
        // The building panel's category buttons: one push button (with its notification bubble) per category, which the Build Mode key reopens.
        ["UIController.m_categories"] = owner =>
        {
            var panel = Child(owner, "BuildingPanelCategories");
            foreach (UIController.TopPanelCategory category in Enum.GetValues(typeof(UIController.TopPanelCategory)))
            {
                if (category != UIController.TopPanelCategory.Nothing)
                {
                    var button = Child(panel, category.ToString());
                    button.AddComponent<UnityEngine.UI.Button>();
                    AddWiredPlaceholder(button, typeof(PushButton), 2);
                    AddWiredPlaceholder(button, typeof(NotificationBubble), 2);
                    ((BuildingPanelButton)AddWiredPlaceholder(button, typeof(BuildingPanelButton), 2)).category = category;
                }
            }
            return AddWiredPlaceholder(panel, typeof(BuildingPanelCategories), 1);
        },
        // The bulldozer's button is a push button, released when a category opens.
        ["UIController.m_buldoserButton"] = owner => SceneObject<UnityEngine.UI.Button>(owner, typeof(PushButton)),
        // The settings window's tabs: a tab button for each settings panel, each panel a child of the window.
        ["SettingsWindow.m_tabButtons"] = owner => new[] { typeof(GraphicsSettings), typeof(AudioSettings), typeof(GameplaySettings), typeof(KeyMappingSettings) }.Select(type =>
        {
            var tab = Child(owner, type.Name + "Tab").AddComponent<SettingsTabButton>();
            tab.button = tab.gameObject.AddComponent<UnityEngine.UI.Button>();
            tab.settings = (Classes.Game.UI.PauseMenu.Settings.AGameSettings)AddWiredPlaceholder(Child(owner, type.Name), type, 1);
            return tab;
        }).ToArray(),
        // A panel's language and screen-edge controls each stand in a row of their own, which the panel shows or hides.
        ["GraphicsSettings.m_showScreenEdgesSettings"] = owner => SceneObject<UnityEngine.UI.Toggle>(Child(owner, "ScreenEdgesRow")),
        ["GameplaySettings.m_languageDropdown"] = owner => SceneObject<TMPro.TMP_Dropdown>(Child(owner, "LanguageRow")),
        // The key mapping panel's rows: a category with its actions, an action with its keys.
        ["KeyMappingSettings.m_keyMappingCategoryPrefab"] = owner => WiredPrefab(typeof(KeyMappingCategoryUI)).GetComponent<KeyMappingCategoryUI>(),
        // A key binding's listener is hidden until its key is clicked.
        ["KeyMappingItemHotKey.m_listenerView"] = owner => AddWiredPlaceholder(Child(owner, "Listener").With(go => go.SetActive(false)), typeof(KeyMappingListener), 1),
        // The main menu's new game and load windows, hidden until their buttons show them.
        ["MainMenu.m_gameSetupWindow"] = owner => WindowObject(Child(owner, "GameSetupWindow").With(go => go.SetActive(false)), typeof(GameSetupWindow)).GetComponent<GameSetupWindow>(),
        ["MainMenu.m_saveFileDialog"] = owner => WindowObject(Child(owner, "SaveFileDialog").With(go => go.SetActive(false)), typeof(OpenFileDialog)).GetComponent<OpenFileDialog>(),
        // The save files' list shows ten rows of a file row's height (100).
        ["OpenFileDialog.m_scrollRect"] = owner => ((UnityEngine.UI.ScrollRect)AddWiredPlaceholder(Child(owner, "Files"), typeof(UnityEngine.UI.ScrollRect), 1)).With(s => s.viewport.sizeDelta = new Vector2(100, 1000)),
        // An era of the new game window shows the era window's visual item (no art) of its number.
        ["EraView.m_settings"] = owner => s_sceneData["EraWindow.m_settings"](owner),
    };
}
