// The player's scene data for console jobs: windows, cameras, sound and tools that the console's commands reach.
using System;
using System.Collections.Generic;
using UnityEngine;

public static partial class SceneBuilders
{
    private static readonly Dictionary<string, Func<GameObject, object>> s_consoleSceneData = new Dictionary<string, Func<GameObject, object>>
    {
        // The win window's sound: its fade waits for the clip's length.
        ["WinWindow.m_audio"] = owner => SceneObject<AudioSource>(owner).With(a => a.clip = new AudioClip()),
    };

    private static readonly (string, Type[])[] s_consolePrefabs =
    {
    };

    /// <summary>Sets up this part's prefabs once their components are wired.</summary>
    private static void SetupConsolePrefabs()
    {
    }
}
