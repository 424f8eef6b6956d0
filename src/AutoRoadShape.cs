/*
 * Gives its GameObject a fixed four-corner Shape built from the first embedded line of its
 * EmbeddedLinesController. Awake builds the corners once in local space. Each GetShape call then
 * writes their current world positions into the shape's debugPoints and returns the same Shape
 * object, so GetShapes and GetShapesEnumerator share that one instance.
 */
using DrateLix.Builders;
using System.Collections.Generic;
using ExtensionMethods;
using UnityEngine;

using Geometry;

public class AutoRoadShape : MonoBehaviour, IShapedObject {
    private EmbeddedLine m_embeddedLine;
    private List<Vector2> m_polygon;
    private Shape m_shape;

    private void Awake() {
        var embeddedLinesController = GetComponent<DrateLix.Builders.EmbeddedLinesController>();
        m_embeddedLine = embeddedLinesController.embeddedLines[0];

        m_polygon = new List<Vector2>(4);
        float WIDTH = 2f;
        float ROAD_SEGMENT_LENGTH = 12f;

        // Both ends move along forward: the start by 12 / 2 + 2 = 8 units and the end by 12 / 2 =
        // 6, so the start lands 2 units further out.
        var startPosition = m_embeddedLine.lineStart.position + transform.forward * (ROAD_SEGMENT_LENGTH / 2 + WIDTH);
        var endPosition = m_embeddedLine.lineEnd.position + transform.forward * (ROAD_SEGMENT_LENGTH / 2);

        startPosition = transform.InverseTransformPoint(startPosition);
        endPosition = transform.InverseTransformPoint(endPosition);

        m_polygon.Add(startPosition.ToV2());
        // The two mixed corners pair one end's x with the other end's z, so the four points run
        // around the box spanned by the two shifted ends.
        m_polygon.Add(new Vector2(endPosition.x, startPosition.z));
        m_polygon.Add(endPosition.ToV2());
        m_polygon.Add(new Vector2(startPosition.x, endPosition.z));

        m_shape = new Shape(m_polygon);
    }

    public Shape GetShape(ShapeLayer mask, bool async = false) {
        var debugPoints = m_shape.debugPoints;
        for (int i = 0; i < m_polygon.Count; ++i) {
            debugPoints[i] = Geometry.Utils.v2Fromv3(transform.TransformPoint(m_polygon[i].ToV3()));
        }

        return m_shape;
    }

    public Shape[] GetShapes(ShapeLayer mask, bool async = false) {
        return new []{GetShape(mask, async)};
    }

    public System.Collections.Generic.IEnumerator<Shape> GetShapesEnumerator(ShapeLayer mask, bool async = false) {
        yield return GetShape(mask, async);
    }

    public bool IsShapeObjectFor(GameObject gameObject) {
        return gameObject == this.gameObject;
    }

    public ShapeLayer ObstacleForLayer(GameObjectInfo.PlacementDestination objectInfoPlacementDestination) {
        return ShapeLayer.Default;
    }
}
