/*
 * Holds per-layer visual settings: display and glow colors, logical and visual size, intersection
 * content for normal and crossing joins, cursor content and a play-mode hide flag. Create passes
 * the layer's data and index to the relatedType constructor and initializes the result. Refresh
 * passes down to each child content that is set.
 */
using System;
using UnityEngine;
using TypeReferences;


namespace DrateLix.Builders
{
    public class LineObjectLayerContent : VisualContent
    {
        public Color originalColor = Color.white;
        public Color glowBlueColor = new Color32(1, 170, 255, 255);
        public Color glowRedColor = new Color32(255, 1, 48, 255);

        public float size;
        public float visualSize;
        public bool needUpdateCursor = true;
        public SubLineIntersectionContent subLineIntersection;
        public SubLineIntersectionContent subLineIntersectionCross;
        public LineCursorContent cursor;
        public bool hideInPlayMode;

        public LineObjectLayer Create(TransformObject parent, LineData data, int layerIndex)
        {
            // Argument order (content, parent, data, layerIndex) must match the layer constructor.
            var result = Activator.CreateInstance(relatedType.Type, this, parent, data, layerIndex) as LineObjectLayer;
            result.Init();
            return result;
        }

        public override void Refresh()
        {
            base.Refresh();
            subLineIntersection?.Refresh();
            subLineIntersectionCross?.Refresh();
            cursor?.Refresh();
        }
    }
}
