// The player's scene data for ground services: airfield buildings, vehicles, luggage and containers.
using System;
using System.Collections.Generic;
using UnityEngine;

public static partial class SceneBuilders
{
    private static readonly Dictionary<string, Func<GameObject, object>> s_servicesSceneData = new Dictionary<string, Func<GameObject, object>>
    {
    };

    private static readonly (string, Type[])[] s_servicesPrefabs =
    {
    };

    /// <summary>Sets up this part's prefabs once their components are wired.</summary>
    private static void SetupServicesPrefabs()
    {
    }
}
