// The player's scene data for passengers and terminal staff: check points, office, passengers.
using System;
using System.Collections.Generic;
using UnityEngine;

public static partial class SceneBuilders
{
    private static readonly Dictionary<string, Func<GameObject, object>> s_passengersSceneData = new Dictionary<string, Func<GameObject, object>>
    {
    };

    private static readonly (string, Type[])[] s_passengersPrefabs =
    {
    };

    /// <summary>Sets up this part's prefabs once their components are wired.</summary>
    private static void SetupPassengersPrefabs()
    {
    }
}
