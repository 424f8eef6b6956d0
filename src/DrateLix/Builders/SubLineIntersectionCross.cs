/*
 * Sub-intersection variant whose Setup adds nothing. Its Clear also destroys each texture in its
 * own m_textures list, after the base lists are cleared, and its gizmo colours come from the
 * content's gizmoColor and simplePolygonGizmoColor.
 */
using DrateLix.Roads;
using System.Collections.Generic;
using UnityEngine;

namespace DrateLix.Builders
{
    public class SubLineIntersectionCross : SubLineIntersectionBase<SubLineIntersectionContent>
    {
        private List<LineTexture> m_textures = new List<LineTexture>();

        public SubLineIntersectionCross(SubLineIntersectionContent content, TypeId typeId, TransformObject parent, Color color)
            : base(content, typeId, parent, color)
        { }

        public override void Setup(
            IntersectionInfo globalIntersectionInfo,
            IntersectionInfo subIntersectionInfo,
            LineObjectLayerContent layerContent,
            int layerIndex,
            bool crossed,
            LineContentProvider contentProvider)
        {

        }

        public override void Clear()
        {
            base.Clear();
            foreach (var texture in m_textures)
                texture.Destroy();
            m_textures.Clear();
        }

        public override Color GetAdvancedPolygonGizmosColor()
        {
            return content.gizmoColor;
        }

        public override Color GetSimplePolygonGizmosColor()
        {
            return content.simplePolygonGizmoColor;
        }
    }
}
