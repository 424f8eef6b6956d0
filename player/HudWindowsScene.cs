// The player's scene data for the HUD's window buttons, the contracts, negotiation and schedule windows, the confirmation and tutorial windows.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static partial class SceneBuilders
{
    private static readonly Dictionary<string, Func<GameObject, object>> s_hudWindowsSceneData = new Dictionary<string, Func<GameObject, object>>
    {
    };

    private static readonly (string, Type[])[] s_hudWindowsPrefabs =
    {
    };

    /// <summary>Sets up this part's prefabs once their components are wired.</summary>
    private static void SetupHudWindowsPrefabs()
    {
    }
}
