// The player's scene data for the facility window of the facility buildings, its facility content layouts, and the hover info panel.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static partial class SceneBuilders
{
    private static readonly Dictionary<string, Func<GameObject, object>> s_facilityWindowsSceneData = new Dictionary<string, Func<GameObject, object>>
    {
    };

    private static readonly (string, Type[])[] s_facilityWindowsPrefabs =
    {
    };

    /// <summary>Sets up this part's prefabs once their components are wired.</summary>
    private static void SetupFacilityWindowsPrefabs()
    {
    }
}
