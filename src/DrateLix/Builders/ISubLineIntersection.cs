/*
 * Contract for an intersection piece that has a GameObject, simple and advanced 2D polygon
 * outlines, a render queue offset, an active flag, a color setter and Destroy.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DrateLix.Builders
{
    public interface ISubLineIntersection
    {
        void Destroy();

        string name { get; set; }

        List<Vector2> simplePolygon { get; }
        List<Vector2> advancedPolygon { get; }

        int renderQueueOffset { get; set; }

        GameObject gameObject { get; }

        bool active { get; set; }

        void SetColor(Color color);

        Color GetAdvancedPolygonGizmosColor();
    }
}
