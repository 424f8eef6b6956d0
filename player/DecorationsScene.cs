// The player's scene data for decorations: the prefabs of the decorations table.
using System;
using System.Collections.Generic;
using System.Linq;
using DrateLix;
using UnityEngine;

public static partial class SceneBuilders
{
    /// <summary>
    /// A decoration of DecorationsCommon: its creation manager (a terrain element that TerrainManager buys and groups),
    /// placed on the ground with its footprint.
    /// </summary>
    private static readonly (string, Type[])[] s_decorationsPrefabs = SettingsProvider.Get<Dictionary<string, Settings.BuildingsSettingsCommon>>(SettingsProvider.DecorationsCommon).Values
        .Select(d => (d.prefab, new[] { typeof(DecorationCreationManager), typeof(GameObjectInfo), typeof(ObjectBoundsShape), typeof(TerrainElement) })).ToArray();
}
