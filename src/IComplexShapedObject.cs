/// <summary>
/// A shaped object with a ClipperLib polygon, its scale, and intersection tests for each layer.
/// </summary>
public interface IComplexShapedObject : IShapedObject
{
    bool IntersectsWith(Geometry.FastShape shape, ShapeLayer shapeLayer);
    ClipperLib.PolyNode GetComplexPolygon();
    float GetComplexPolygonScale();
}
