// The player's scene data for console jobs: windows, cameras, sound and tools that the console's commands reach.
using System;
using System.Collections.Generic;
using System.Linq;
using DrateLix;
using UnityEngine;

public static partial class SceneBuilders
{
    private static readonly Dictionary<string, Func<GameObject, object>> s_consoleSceneData = new Dictionary<string, Func<GameObject, object>>
    {
        // The win window's sound: its fade waits for the clip's length.
        ["WinWindow.m_audio"] = owner => SceneObject<AudioSource>(owner).With(a => a.clip = new AudioClip()),
        // The sound manager plays its music through the ambient player beside it: one track per era of the era table.
        ["SoundManager.m_inGameTracks"] = owner =>
        {
            owner.AddComponent<AkAmbient>();
            return SettingsProvider.Get<List<Era.Settings>>(SettingsProvider.EraSettings).Select(e => new AK.Wwise.Event()).ToList();
        },
        // The pause menu in the scene is hidden until the player pauses.
        ["UIController.m_pauseMenu"] = owner => AddWiredPlaceholder(Child(owner, "PauseMenu").With(go => go.SetActive(false)), typeof(PauseMenu), 1),
        // The terminal builders' editing cursor draws with one renderer item.
        ["TerminalContentProvider.editingToolCursor"] = owner => ((DrateLix.Builders.Terminals.CornerContent)AddWiredPlaceholder(Child(owner, "EditingToolCursor"), typeof(DrateLix.Builders.Terminals.CornerContent), 1))
            .With(c => c.rendererItems = new[] { new DrateLix.ComponentModel.RendererItem() }),
        // The tooltip's text sizes itself by its layout element.
        ["ToolTipWindow.m_text"] = owner => SceneObject<TMPro.TextMeshProUGUI>(owner, typeof(UnityEngine.UI.LayoutElement)),
    };

    private static readonly Dictionary<string, Action<Component>> s_consoleControls = new Dictionary<string, Action<Component>>
    {
        // The win window's billboard button ends the game once the billboard has slid away.
        ["WinWindow"] = c => SceneObject<UnityEngine.UI.Button>(c.gameObject).With(b => b.name = "Quit").Calling(((WinWindow)c).OnClicked),
        // The console's buttons: one opens it full window (ShowConsole, given true), the other opens or closes its small window.
        ["QuadalioConsole"] = c =>
        {
            var console = (Assets.QuadalioConsole.Scripts.QuadalioConsole)c;
            SceneObject<UnityEngine.UI.Button>(c.gameObject).With(b => b.name = "FullWindow").With(b => UnityEditor.Events.UnityEventTools.AddBoolPersistentListener(b.onClick, console.ShowConsole, true));
            SceneObject<UnityEngine.UI.Button>(c.gameObject).With(b => b.name = "SmallWindow").Calling(console.TriggerSmallWindow);
        },
        // A notification's own button calls whoever listens for its click.
        ["NotificationUI"] = c => SceneObject<UnityEngine.UI.Button>(c.gameObject).With(b => b.name = "Open").Calling(((NotificationUI)c).NotificationClicked),
        // The no-path notification's button highlights the route that was not found and moves the camera to its agent.
        ["NoPathNotificationWindow"] = c => SceneObject<UnityEngine.UI.Button>(c.gameObject).With(b => b.name = "ShowPath").Calling(((UI.NoPathNotificationWindow)c).NotificationClicked),
        // The notification bar's button groups its notifications again by its grouping policy.
        ["NotificationBar"] = c => SceneObject<UnityEngine.UI.Button>(c.gameObject).With(b => b.name = "Regroup").Calling(((NotificationBar)c).GroupingPolicyChanged),
        // A tracking icon's button moves the camera to the object that it tracks.
        ["TrackingIcon"] = c => SceneObject<UnityEngine.UI.Button>(c.gameObject).With(b => b.name = "GoTo").Calling(((TrackingIcon)c).GoToTarget),
    };

    private static readonly (string, Type[])[] s_consolePrefabs =
    {
    };

    /// <summary>Sets up this part's prefabs once their components are wired.</summary>
    private static void SetupConsolePrefabs()
    {
    }
}
