/*
 * Fills the gaps between neighbouring roads at an intersection for one width layer. For each
 * consecutive pair of lines, wrapping from last to first, it takes trim parameters from the parent
 * LineIntersection's reference sub-intersection and moves both points to a common distance from
 * the intersection. It then joins the two side edges with a Bezier curve through their corner, or
 * with straight points when there is no usable corner. It collects a simple, an advanced and a
 * mesh outline, then builds the mesh from the mesh outline.
 */
using System;
using System.Linq;
using UnityEngine;
using Geometry;
using DrateLix.Core;
using ExtensionMethods;
using DrateLix.Roads;

namespace DrateLix.Builders
{
    public class SubLineIntersectionExtraSpace : SubLineIntersection
    {
        public SubLineIntersectionExtraSpace(SubLineIntersectionContent content, TypeId typeId, TransformObject parent, Color color)
            : base(content, typeId, parent, color)
        { }

        public override void Setup(IntersectionInfo globalIntersectionInfo, IntersectionInfo subIntersectionInfo, LineObjectLayerContent layerContent, int layerIndex, bool crossed, LineContentProvider contentProvider)
        {
            // With fewer than two lines there is no pair to join, and the outlines and the mesh
            // are left as they are.
            if (subIntersectionInfo.Count <= 1)
                return;

            // Reads the last entry of the first group. parent must be a LineIntersection,
            // otherwise the cast gives null and this line throws.
            var subIntersection = (parent as LineIntersection).subIntersections[0].Last() as SubLineIntersection;

            for (int i = 0; i < subIntersectionInfo.Count; i++)
            {
                LineData v0 = subIntersectionInfo.Values[i];
                LineData v1 = subIntersectionInfo.Values[(i + 1) % subIntersectionInfo.Count];

                // Pairs where either line lacks this layer are skipped.
                if (v0.indexOfBiggestLayer >= layerIndex && v1.indexOfBiggestLayer >= layerIndex)
                {
                    var t0 = subIntersection.tByLineObject[v0];
                    var t1 = subIntersection.tByLineObject[v1];

                    var line0 = v0.GetTargetLineRelatedToIntersection(position);
                    var line1 = v1.GetTargetLineRelatedToIntersection(position);

                    var distance1 = Vector3.Distance(line0.GetPoint(t0), line0.p0);
                    var distance2 = Vector3.Distance(line1.GetPoint(t1), line1.p0);

                    // Both lines get a parameter for the larger of the two distances from the
                    // intersection end through GetCorrectT; for example, distances 3 and 5 both
                    // use 5.
                    var max1 = Mathf.Max(distance1, distance2);

                    t0 = LineDataHelper.GetCorrectT(line0, max1, 0f);
                    t1 = LineDataHelper.GetCorrectT(line1, max1, 0f);

                    // The first line's edge and the second line's edge are taken on opposite
                    // hands.
                    var compareLine1 = v0.GetCompareLineRelatedToIntersection(layerIndex, position, false);
                    var compareLine2 = v1.GetCompareLineRelatedToIntersection(layerIndex, position, true);

                    var p0 = compareLine1.GetPoint(t0);
                    var p1 = compareLine2.GetPoint(t1);

                    simplePolygon.Add(p0.ToV2());

                    // Rays running back from p0 and p1, past the intersection end, are used to
                    // find the corner where the two edges meet.
                    var tempLine1 = new Line(p0, compareLine1.GetPoint(-100f));
                    var tempLine2 = new Line(p1, compareLine2.GetPoint(-100f));

                    var angleDiff = Math.Abs(tempLine1.angle % 180f - tempLine2.angle % 180f);

                    Vector3 p2;
                    // если углы линий одинаковые - значит или эти линии параллельные, или будет ошибка в расчетах, где мы решаем квадратное уравнение
                    if (compareLine1.p0.Equals(compareLine2.p0) || angleDiff < 0.01f || !Utils.CheckIntersections(tempLine1, tempLine2, out p2))
                    {
                        Vector3 p3;
                        // Fallback: try the forward rays. If they cross, that single point is
                        // used; otherwise the two edge points are used directly.
                        if (Utils.CheckIntersections(new Line(p0, compareLine1.GetPoint(100f)), new Line(p1, compareLine2.GetPoint(100f)), out p3))
                        {
                            meshPolygon.Add(p3);
                            advancedPolygon.Add(p3.ToV2());
                        }
                        else
                        {
                            meshPolygon.Add(p0);
                            meshPolygon.Add(p1);

                            advancedPolygon.Add(p0.ToV2());
                            advancedPolygon.Add(p1.ToV2());
                        }
                    }
                    else
                    {
                        // Control points sit a fraction t of the way from each edge point toward
                        // the corner, so the curve bends toward it; the curve is sampled at 16
                        // points for the mesh and 8 for the advanced outline.
                        var t = LineDataHelper.GetTForLines(compareLine1, compareLine2);

                        var p23 = Vector3.Lerp(p0, p2, t);
                        var p31 = Vector3.Lerp(p1, p2, t);

                        m_bezier.Setup(p0, p23, p31, p1);

                        for (int iBez = 0; iBez <= 15; iBez++)
                        {
                            var bezierP = m_bezier.GetPoint(1f / 15f * iBez);
                            meshPolygon.Add(bezierP);
                        }

                        for (int iBez = 0; iBez <= 7; iBez++)
                        {
                            var bezierP = m_bezier.GetPoint(1f / 7f * iBez);
                            advancedPolygon.Add(bezierP.ToV2());
                        }

                        // The simple outline gets the corner itself between p0 and p1.
                        simplePolygon.Add(p2.ToV2());
                    }

                    simplePolygon.Add(p1.ToV2());
                }
            }

            // Mesh vertices are shifted by -position, into offsets from this object.
            if (meshPolygon.Count > 0)
                MeshUtils.Generate(mesh, meshPolygon, -position);
            else
                mesh.Clear();
        }
    }
}
