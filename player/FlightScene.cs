// The player's scene data for aircraft: airliner prefabs, the stand's taxiways, runways and runway exits.
using System;
using System.Collections.Generic;
using UnityEngine;

public static partial class SceneBuilders
{
    private static readonly Dictionary<string, Func<GameObject, object>> s_flightSceneData = new Dictionary<string, Func<GameObject, object>>
    {
    };

    private static readonly (string, Type[])[] s_flightPrefabs =
    {
    };

    /// <summary>Sets up this part's prefabs once their components are wired.</summary>
    private static void SetupFlightPrefabs()
    {
    }
}
