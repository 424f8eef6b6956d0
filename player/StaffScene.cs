// The player's scene data for the terminal staff's check points: what their officers and posts need.
using System;
using System.Collections.Generic;
using UnityEngine;

public static partial class SceneBuilders
{
    private static readonly Dictionary<string, Func<GameObject, object>> s_staffSceneData = new Dictionary<string, Func<GameObject, object>>
    {
    };

    private static readonly (string, Type[])[] s_staffPrefabs =
    {
        // A stopped check point shows the disabled building icon (CheckPointStaff.SetState).
        ("Prefabs/UI/TrackingIcons/DisabledBuilding", new[] { typeof(TrackingIcon), typeof(TooltipPointerHandler) }),
    };

    /// <summary>Sets up this part's prefabs once their components are wired.</summary>
    private static void SetupStaffPrefabs()
    {
    }
}
