// The player's scene data for the object windows that clicking an object opens (ObjectWindow, its content layouts, the airliner and land piece windows).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static partial class SceneBuilders
{
    private static readonly Dictionary<string, Func<GameObject, object>> s_objectWindowsSceneData = new Dictionary<string, Func<GameObject, object>>
    {
    };

    private static readonly (string, Type[])[] s_objectWindowsPrefabs =
    {
    };

    /// <summary>Sets up this part's prefabs once their components are wired.</summary>
    private static void SetupObjectWindowsPrefabs()
    {
    }
}
