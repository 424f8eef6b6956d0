/*
 * An object that reports its Bounds, width and height for each ShapeLayer, with optional
 * world-space bounds.
 */
using UnityEngine;

public interface IBoundsObject
{
    Bounds GetBounds(ShapeLayer layer = ShapeLayer.Default, bool worldBounds = false);

    float GetWidth(ShapeLayer layer);
    float GetHeight(ShapeLayer layer);
}
