/*
 * Provides placement support for each GameObjectInfo.PlacementDestination: construction targets,
 * snapping targets, obstacles and the display of spacing areas.
 */
using System;
using System.Collections.Generic;

public interface IConstructor
{
    bool SupportsDestination(GameObjectInfo.PlacementDestination destinations);

    List<IConstructionTarget> TargetsForDestinations(GameObjectInfo.PlacementDestination destinations);
    List<IConstructionTarget> SnappingTargetsForDestinations(GameObjectInfo.PlacementDestination destinations);

    /// <summary>
    /// Returns a list and also takes obstacles by ref, so the caller's list reference may be
    /// replaced.
    /// </summary>
    List<IShapedObject> ObstaclesForDestination(GameObjectInfo.PlacementDestination destinations, Type destinationManagerType, ref List<IShapedObject> obstacles);
    void DisplaySpacingAreasPlacementDestination(GameObjectInfo.PlacementDestination destinations);
    void ClearSpacingAreas();
}
