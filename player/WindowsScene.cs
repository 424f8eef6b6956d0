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
        // The HUD's category buttons are the building panel's own: each opens its category, pushing itself (UIController's Select of the category, given the button).
        ["UIController.m_buildingToolsButton"] = owner => CategoryButton(owner, UIController.TopPanelCategory.BuildingTools, owner.GetComponent<UIController>().SelectBuildingTools),
        ["UIController.m_facilitiesButton"] = owner => CategoryButton(owner, UIController.TopPanelCategory.Facilities, owner.GetComponent<UIController>().SelectFacilities),
        ["UIController.m_otherBuildingsButton"] = owner => CategoryButton(owner, UIController.TopPanelCategory.AirfieldBuildings, owner.GetComponent<UIController>().SelectOtherBuildings),
        ["UIController.m_checkPointsButton"] = owner => CategoryButton(owner, UIController.TopPanelCategory.CheckPoints, owner.GetComponent<UIController>().SelectCheckPoints),
        ["UIController.m_terminalServicesButton"] = owner => CategoryButton(owner, UIController.TopPanelCategory.TerminalServices, owner.GetComponent<UIController>().SelectTerminalServices),
        ["UIController.m_runwaysAndRampsButton"] = owner => CategoryButton(owner, UIController.TopPanelCategory.RunwaysAndRamps, owner.GetComponent<UIController>().SelectRampsAndRunways),
        ["UIController.m_roadToolsButton"] = owner => CategoryButton(owner, UIController.TopPanelCategory.RoadTools, owner.GetComponent<UIController>().SelectRoadTools),
        ["UIController.m_terminalDoorsButton"] = owner => CategoryButton(owner, UIController.TopPanelCategory.TerminalDoors, owner.GetComponent<UIController>().SelectTerminalDoors),
        // The bulldozer's button is a push button, released when a category opens; it toggles the bulldozer (SelectBuldoser, given the button).
        ["UIController.m_buldoserButton"] = owner => SceneObject<UnityEngine.UI.Button>(owner, typeof(PushButton))
            .With(b => UnityEditor.Events.UnityEventTools.AddObjectPersistentListener<UnityEngine.UI.Button>(b.onClick, owner.GetComponent<UIController>().SelectBuldoser, b)),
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
        // The agreement's window holds its texts, its toggle and its next button; the window and its background are
        // hidden in the scene, and Awake shows them on a first launch.
        ["AgreementWindow.m_title"] = owner => SceneObject<TMPro.TextMeshProUGUI>(AgreementPanel(owner)),
        ["AgreementWindow.m_description"] = owner => SceneObject<TMPro.TextMeshProUGUI>(AgreementPanel(owner)),
        ["AgreementWindow.m_buttonText"] = owner => SceneObject<TMPro.TextMeshProUGUI>(AgreementPanel(owner)),
        // The agreement's toggle sets its next button's label (the toggle's value).
        ["AgreementWindow.m_toggle"] = owner => SceneObject<UnityEngine.UI.Toggle>(AgreementPanel(owner))
            .With(t => UnityEditor.Events.UnityEventTools.AddPersistentListener<bool>(t.onValueChanged, owner.GetComponent<AgreementWindow>().ToggleValueChanged)),
        ["AgreementWindow.m_nextButton"] = owner => SceneObject<UnityEngine.UI.Button>(AgreementPanel(owner)),
        ["AgreementWindow.m_window"] = owner => AgreementPanel(owner),
        ["AgreementWindow.m_bg"] = owner => Child(owner, "Background").With(go => go.SetActive(false)),
    };

    private static readonly Dictionary<string, Action<Component>> s_windowsControls = new Dictionary<string, Action<Component>>
    {
        // The main menu's settings button opens the settings window.
        ["MainMenu"] = c => SceneObject<UnityEngine.UI.Button>(c.gameObject).With(b => b.name = "Settings").Calling(((MainMenu)c).ShowSettings),
        // The gameplay settings' button shows again the control helpers that the player turned off.
        ["GameplaySettings"] = c => SceneObject<UnityEngine.UI.Button>(c.gameObject).With(b => b.name = "ResetHelpers").Calling(((GameplaySettings)c).ResetControlHelpersPanels),
    };

    /// <summary>The agreement's window object, made hidden by the first field that needs it.</summary>
    private static GameObject AgreementPanel(GameObject owner)
    {
        return owner.transform.Find("Window")?.gameObject ?? Child(owner, "Window").With(go => go.SetActive(false));
    }

    /// <summary>
    /// A category's button of the building panel (m_categories, wired before the HUD's button fields); its click
    /// calls the category's handler with the button.
    /// </summary>
    private static UnityEngine.UI.Button CategoryButton(GameObject owner, UIController.TopPanelCategory category, UnityEngine.Events.UnityAction<UnityEngine.UI.Button> select)
    {
        var button = owner.transform.Find("BuildingPanelCategories/" + category).GetComponent<UnityEngine.UI.Button>();
        UnityEditor.Events.UnityEventTools.AddObjectPersistentListener(button.onClick, select, button);
        return button;
    }
}
