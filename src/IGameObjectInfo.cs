/*
 * Placement description of a GameObject: its window name, placement destination, shape, line
 * connection points, and whether to display a spacing zone.
 */
using System.Collections.Generic;
using UnityEngine;
using DrateLix.Builders;

public interface IGameObjectInfo
{
    GameObject gameObject { get; }
    string windowName { get; }
    GameObjectInfo.PlacementDestination placementDestination { get; }
    IShapedObject shapeObject { get; }
    List<LineConnectionPoint> connectionPoints { get; }
    bool displaySpacingZone { get; }
}
