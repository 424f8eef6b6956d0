/*
 * Extensions for IShapedObject. GetShape reads the default layer. GetShapeAsHole copies the points
 * of each shape on a layer, reversing any that are counter-clockwise, and returns null when the
 * object reports no shapes.
 */
using Geometry;
using System.Collections.Generic;
using UnityEngine;

public static class ShapeObjectExtension {
	
	public static Shape GetShape(this IShapedObject so)
	{
		return so.GetShape(ShapeLayer.Default);
	}

	public static List<List<Vector2>> GetShapeAsHole(this IShapedObject so, ShapeLayer layer)
	{
		Shape[] shapes = so.GetShapes(layer);
		if(shapes == null ){
			return null;
		}

		var result = new List<List<Vector2>>(shapes.Length);

		for (var i = 0; i < shapes.Length; i++) {
			var points = new List<Vector2>(shapes[i].mutablePoints);
			if (points.PointsDirection() == PolygonDirection.Count_Clockwise) {
				points.Reverse();
			}
			result.Add(points);
		}
		return result;
	}
}
