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

    private static readonly (string, Type[])[] s_consolePrefabs =
    {
    };

    /// <summary>Sets up this part's prefabs once their components are wired.</summary>
    private static void SetupConsolePrefabs()
    {
    }
}
