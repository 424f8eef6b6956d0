// The player's scene data for the vehicles, vehicle shop, research and supplies windows.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static partial class SceneBuilders
{
    private static readonly Dictionary<string, Func<GameObject, object>> s_managementWindowsSceneData = new Dictionary<string, Func<GameObject, object>>
    {
    };

    private static readonly (string, Type[])[] s_managementWindowsPrefabs =
    {
    };

    /// <summary>Sets up this part's prefabs once their components are wired.</summary>
    private static void SetupManagementWindowsPrefabs()
    {
    }
}
