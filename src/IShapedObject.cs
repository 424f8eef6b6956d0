/*
 * Returns shapes filtered by a ShapeLayer mask, as a single shape, an array or an enumerator,
 * optionally async. It also reports which layer the object blocks for a given placement
 * destination.
 */
using System.Collections.Generic;
using UnityEngine;

public interface IShapedObject 
{
    Shape GetShape(ShapeLayer mask, bool async = false);

    Shape[] GetShapes(ShapeLayer mask, bool async = false);

    IEnumerator<Shape> GetShapesEnumerator(ShapeLayer mask, bool async = false);

    bool IsShapeObjectFor(GameObject gameObject);

    ShapeLayer ObstacleForLayer(GameObjectInfo.PlacementDestination objectInfoPlacementDestination);
}
