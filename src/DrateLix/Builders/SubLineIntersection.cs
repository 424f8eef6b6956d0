/*
 * Builds one layer of the geometry where several lines meet at position. Setup treats
 * subIntersectionInfo.Values as a cycle in which each line is paired with the next one. It first
 * collects the corner points where the compare lines of neighbors cross. It then finds a parameter
 * t for each line along its straight segment and evens out distances between neighbors. Finally it
 * writes these t values back into each line's t0 or t1. It also builds Bezier corners, the mesh
 * and polygon outlines, borders, separation and road lines, and transition textures. Fewer than
 * two lines leave everything untouched.
 */
using System;
using System.Collections.Generic;
using static Entities;
using ExtensionMethods;
using Geometry;
using UnityEngine;

namespace DrateLix.Builders
{
    public class SubLineIntersection : SubLineIntersectionBase<SubLineIntersectionContent>
    {
        /// <summary>
        /// Holds the t value for each line, keyed by its LineData; it is only filled in after
        /// Setup.
        /// </summary>
        public Dictionary<LineData, float> tByLineObject => m_tByLineObject;
        protected override bool UseStencilFiller() => true;
        /// <summary>
        /// Each line gets one corner here from its pass as current and one from its pass as next,
        /// so if every line appears once in Values, each list holds exactly the two points read
        /// later at [0] and [1].
        /// </summary>
        protected Dictionary<LineData, List<Vector3>> m_sideByLineObject = new Dictionary<LineData, List<Vector3>>();
        protected Dictionary<LineData, float> m_tByLineObject = new Dictionary<LineData, float>();
        /// <summary>
        /// One Bezier with four control points, reset by Setup for each corner.
        /// </summary>
        protected CubicBezier3D m_bezier = new CubicBezier3D(new Vector3[4]);

        public SubLineIntersection(SubLineIntersectionContent content, TypeId typeId, TransformObject parent, Color color) : base(content, typeId, parent, color)
        {

        }

        public override void Setup(IntersectionInfo globalIntersectionInfo, IntersectionInfo subIntersectionInfo, LineObjectLayerContent layerContent, int layerIndex, bool crossed, LineContentProvider contentProvider)
        {
            if (subIntersectionInfo.Count <= 1) return;

            // Cleared so that lists from an earlier Setup do not add a third point.
            m_sideByLineObject.Clear();
            for (var i = 0; i < subIntersectionInfo.Count; i++)
            {
                var currentLine = subIntersectionInfo.Values[i];
                var nextLine = subIntersectionInfo.Values[(i + 1) % subIntersectionInfo.Count];

                if (!m_sideByLineObject.TryGetValue(currentLine, out var currentList))
                {
                    currentList = new List<Vector3>();
                    m_sideByLineObject.Add(currentLine, currentList);
                }

                if (!m_sideByLineObject.TryGetValue(nextLine, out var nextList))
                {
                    nextList = new List<Vector3>();
                    m_sideByLineObject.Add(nextLine, nextList);
                }
                
                // The last argument is false for the current line and true for the next one, so
                // each neighbor pair is compared on differing sides.
                var currentCompareLine = currentLine.GetCompareLineRelatedToIntersection(layerIndex, position, false);
                var nextCompareLine = nextLine.GetCompareLineRelatedToIntersection(layerIndex, position, true);
                // Where the two compare lines cross, both lines share that corner; otherwise each
                // takes its own compare line's p0.
                if (Utils.CheckIntersections(currentCompareLine, nextCompareLine, out var point))
                {
                    currentList.Add(point);
                    nextList.Add(point);
                }
                else
                {
                    currentList.Add(currentCompareLine.p0);
                    nextList.Add(nextCompareLine.p0);
                }
            }
            
            m_tByLineObject.Clear();
            for (var i = 0; i < subIntersectionInfo.Count; i++)
            {
                var currentLine = subIntersectionInfo.Values[i % subIntersectionInfo.Count];
                var nextLine = subIntersectionInfo.Values[(i + 1) % subIntersectionInfo.Count];
                // The offset is the larger layer size of the pair, halved when crossed and divided
                // by three otherwise; for example sizes 6 and 4 give 3 when crossed and 2 when
                // not.
                var distance = Mathf.Max(currentLine.sizes[layerIndex], nextLine.sizes[layerIndex]) / (crossed ? 2 : 3);
                
                //Current line info
                var currentCompareList = new Line(m_sideByLineObject[currentLine][0], m_sideByLineObject[currentLine][1]);
                var currentLineStraight = currentLine.GetTargetLineRelatedToIntersection(position);
                var currentClosestPoint0 = currentLineStraight.GetClosestPointToPoint(currentCompareList.p0, checkInBounds: true);
                var currentClosestPoint1 = currentLineStraight.GetClosestPointToPoint(currentCompareList.p1, checkInBounds: true);
                var currentT0 = currentLineStraight.GetT(currentClosestPoint0, checkInBounds: true);
                var currentT1 = currentLineStraight.GetT(currentClosestPoint1, checkInBounds: true);

                // Both corners are projected onto the straight segment, clamped to its bounds, and
                // the larger of their t values is passed to GetCorrectT with the offset.
                var currentCorrectT = LineDataHelper.GetCorrectT(currentLineStraight, distance, Math.Max(currentT0, currentT1));

                //Next line info
                var nextCompareLine = new Line(m_sideByLineObject[nextLine][0], m_sideByLineObject[nextLine][1]);
                var nextLineStraight = nextLine.GetTargetLineRelatedToIntersection(position);
                var nextCompareClosestPoint0 = nextLineStraight.GetClosestPointToPoint(nextCompareLine.p0, checkInBounds: true);
                var nextCompareClosestPoint1 = nextLineStraight.GetClosestPointToPoint(nextCompareLine.p1, checkInBounds: true);
                var nextT0 = nextLineStraight.GetT(nextCompareClosestPoint0, checkInBounds: true);
                var nextT1 = nextLineStraight.GetT(nextCompareClosestPoint1, checkInBounds: true);
                var nextCorrectT = LineDataHelper.GetCorrectT(nextLineStraight, distance, Math.Max(nextT0, nextT1));

                //Compare
                var currentDistance = Vector3.Distance(currentLineStraight.GetPoint(currentCorrectT), currentLineStraight.p0);
                var nextDistance = Vector3.Distance(nextLineStraight.GetPoint(nextCorrectT), nextLineStraight.p0);
                var biggestDistance = Mathf.Max(currentDistance, nextDistance);

                currentCorrectT = LineDataHelper.GetCorrectT(currentLineStraight, biggestDistance);

                m_tByLineObject[currentLine] = currentCorrectT;
            }

            // Walks the cycle and moves each neighbor pair to their larger distance, so a line can
            // be raised again as the next of an earlier pair; for example distances 3, 5, 4 for A,
            // B, C end as 5, 5, 5.
            for (var i = 0; i < subIntersectionInfo.Count; i++)
            {
                var currentLine = subIntersectionInfo.Values[i % subIntersectionInfo.Count];
                var nextLine = subIntersectionInfo.Values[(i + 1) % subIntersectionInfo.Count];

                var currentLineStraight = currentLine.GetTargetLineRelatedToIntersection(position);
                var nextLineStraight = nextLine.GetTargetLineRelatedToIntersection(position);

                var currentDistance = Vector3.Distance(currentLineStraight.GetPoint(m_tByLineObject[currentLine]), currentLineStraight.p0);
                var nextDistance = Vector3.Distance(nextLineStraight.GetPoint(m_tByLineObject[nextLine]), nextLineStraight.p0);
                var biggestDistance = Mathf.Max(currentDistance, nextDistance);

                m_tByLineObject[currentLine] = LineDataHelper.GetCorrectT(currentLineStraight, biggestDistance);
                m_tByLineObject[nextLine] = LineDataHelper.GetCorrectT(nextLineStraight, biggestDistance);
            }

            // meshPolygon starts empty because each corner below only appends to it.
            meshPolygon.Clear();
            for (var i = 0; i < subIntersectionInfo.Count; i++)
            {
                var currentLine = subIntersectionInfo.Values[i];
                var nextLine = subIntersectionInfo.Values[(i + 1) % subIntersectionInfo.Count];
                
                // a and b are evened out again for this pair only, and the stored dictionary
                // values are not updated.
                var a = m_tByLineObject[currentLine];
                var b = m_tByLineObject[nextLine];

                var currentLineStraight = currentLine.GetTargetLineRelatedToIntersection(position);
                var nextLineStraight = nextLine.GetTargetLineRelatedToIntersection(position);

                var currentDistance = Vector3.Distance(currentLineStraight.GetPoint(a), currentLineStraight.p0);
                var nextDistance = Vector3.Distance(nextLineStraight.GetPoint(b), nextLineStraight.p0);
                var biggestDistance = Mathf.Max(currentDistance, nextDistance);

                a = LineDataHelper.GetCorrectT(currentLineStraight, biggestDistance);
                b = LineDataHelper.GetCorrectT(nextLineStraight, biggestDistance);

                // The corner point is converted to a t on the full target line and stored in
                // whichever of t0 or t1 IsNormalDirectionToIntersection selects, which changes the
                // LineData itself.
                var totalT = currentLine.targetLine.GetT(currentLineStraight.GetPoint(a), checkInBounds: true);
                if (currentLine.IsNormalDirectionToIntersection(position))
                {
                    currentLine.t0 = totalT;
                }
                else
                {
                    currentLine.t1 = totalT;
                }

                //Create mesh
                var currentCompareLine = currentLine.GetCompareLineRelatedToIntersection(layerIndex, position, false);
                var nextCompareLine = nextLine.GetCompareLineRelatedToIntersection(layerIndex, position, true);
                var point1 = currentCompareLine.GetPoint(a);
                var point2 = nextCompareLine.GetPoint(b);

                // When the neighbor's type differs from this intersection's type, a transition
                // texture from the neighbor's content for this layer is placed halfway across the
                // neighbor at b and rotated by its negated angle.
                if (nextLine.typeId != typeId)
                {
                    var nextCompareLineNoInverse = nextLine.GetCompareLineRelatedToIntersection(layerIndex, position, false);
                    var nextPoint0 = nextCompareLineNoInverse.GetPoint(b);
                    var middle = new Line(point2, nextPoint0);
                    var middlePoint = middle.GetPoint(0.5f);
                    var nextContent = contentProvider.GetContent<LineObjectContent>(nextLine.typeId).layers[layerIndex].subLineIntersection;

                    if (nextContent.transitionTexture != null)
                    {
                        CreateTransitionTexture(nextContent.transitionTexture, -nextCompareLine.angle, middlePoint);
                    }
                }

                if (content.separationLine != null)
                {
                    // The separation line is drawn when the content forces it, when more than two
                    // lines meet, or when the two neighbors differ in type.
                    if (content.separationLine.drawSeparationLineAnyway || subIntersectionInfo.Count > 2 || currentLine.typeId != nextLine.typeId)
                    {
                        var currentCompareForRoadLine = currentLine.GetCompareLineRelatedToIntersection(layerIndex, position, true);
                        var currentPoint0 = currentCompareForRoadLine.GetPoint(a);

                        var line = new Line(point1, currentPoint0);
                        // fraction is one unit of length in t, so one unit is trimmed from each
                        // end; for example a length of 4 gives 0.25, with both middle control
                        // points at the center.
                        var fraction = 1f / line.Distance();
                        var pp = line.GetPoint(0.5f);
                        m_roadLines.Add(CreateRoadLine(content.separationLine, line.GetPoint(fraction), pp, pp, line.GetPoint(1 - fraction), 0));
                    }
                }

                simplePolygon.Add(point1.ToV2());
                // t = -100 extends each compare line far back from its corner, so the two extended
                // lines can be tested for where they meet.
                var pline1 = new Line(point1, currentCompareLine.GetPoint(-100));
                var pline2 = new Line(point2, nextCompareLine.GetPoint(-100));
                var angle = Math.Abs((pline1.angle % 180) - (pline2.angle % 180));

                // A corner falls back to using the compare lines' own p0 as control points when
                // they start at the same point, are parallel within 0.01 (modulo 180), or the
                // extended lines do not cross.
                if (currentCompareLine.p0.Equals(nextCompareLine.p0) || angle < 0.01f || !Utils.CheckIntersections(pline1, pline2, out var intersectionPoint))
                {
                    var endPoint1 = currentCompareLine.GetPoint(0);
                    var endPoint2 = nextCompareLine.GetPoint(0);
                    m_bezier.Setup(point1, endPoint1, endPoint2, point2);
                    if (content.border != null && !crossed)
                    {
                        m_roadBorders.Add(CreateRoadBorder(content.border, m_bezier));
                    }
                    
                    // Eleven samples, from t = 0 to 1 in steps of 0.1, so each corner adds both of
                    // its end points.
                    for (var j = 0; j <= 10; j++)
                    {
                        var p = m_bezier.GetPoint(0.1f * j);
                        meshPolygon.Add(p);
                    }

                    // The advanced polygon gets five points per corner: both ends and the quarter,
                    // half and three-quarter samples.
                    advancedPolygon.Add(point1.ToV2());
                    advancedPolygon.Add(m_bezier.GetPoint(0.25f).ToV2());
                    advancedPolygon.Add(m_bezier.GetPoint(0.5f).ToV2());
                    advancedPolygon.Add(m_bezier.GetPoint(0.75f).ToV2());
                    advancedPolygon.Add(point2.ToV2());
                }
                else
                {
                    // Here the control points are pulled from each end toward the crossing point
                    // by the fraction that GetTForLines gives.
                    var tForPLines = LineDataHelper.GetTForLines(currentCompareLine, nextCompareLine);
                    var endPoint1 = Vector3.Lerp(point1, intersectionPoint, tForPLines);
                    var endPoint2 = Vector3.Lerp(point2, intersectionPoint, tForPLines);
                    m_bezier.Setup(point1, endPoint1, endPoint2, point2);
                    if (content.border != null && !crossed)
                    {
                        m_roadBorders.Add(CreateRoadBorder(content.border, m_bezier));
                    }
                    
                    for (var j = 0; j <= 10; j++)
                    {
                        var p = m_bezier.GetPoint(0.1f * j);
                        meshPolygon.Add(p);
                    }
                    
                    // Only this branch adds the crossing point to the simple polygon, between the
                    // corner's two ends.
                    simplePolygon.Add(intersectionPoint.ToV2());
                    advancedPolygon.Add(point1.ToV2());
                    advancedPolygon.Add(m_bezier.GetPoint(0.25f).ToV2());
                    advancedPolygon.Add(m_bezier.GetPoint(0.5f).ToV2());
                    advancedPolygon.Add(m_bezier.GetPoint(0.75f).ToV2());
                    advancedPolygon.Add(point2.ToV2());
                }

                simplePolygon.Add(point2.ToV2());
                
                if (content.lines.Count == 0)
                    continue;
                
                // Road lines are drawn only when there are exactly two lines or the content asks
                // for them.
                if (!(subIntersectionInfo.Count == 2 || content.needDrawLine))
                    continue;
                
                // The current line is paired with every later line in Values, so each pair is
                // handled once.
                for (var j = i + 1; j < subIntersectionInfo.Count; j++)
                {
                    var overLine = subIntersectionInfo.Values[j];
                    var over = overLine.GetTargetLineRelatedToIntersection(position);
                    var overT = m_tByLineObject[overLine];

                    // currentDistance still comes from the stored t, before a was evened out for
                    // this corner.
                    var overDistance = Vector3.Distance(over.GetPoint(overT), over.p0);
                    
                    //Get the biggest of both
                    var biggestDistance0 = Mathf.Max(currentDistance, overDistance);
                    
                    //Correct t
                    overT = LineDataHelper.GetCorrectT(over, biggestDistance0);

                    var correctPoint1 = currentLineStraight.GetPoint(a);

                    var correctPoint2 = over.GetPoint(overT);

                    //Correct end of line
                    var tForPLines = LineDataHelper.GetTForLines(currentLineStraight, over);
                    var correctEndPoint1 = Vector3.Lerp(correctPoint1, currentLineStraight.p0, tForPLines);
                    var correctEndPoint2 = Vector3.Lerp(correctPoint2, over.p0, tForPLines);

                    // drawOnlyWithSameType entries need both lines to share this intersection's
                    // type, and drawOnlyOnTurns entries need exactly two lines.
                    var needDrawLine = currentLine.typeId == overLine.typeId && currentLine.typeId == typeId;

                    //Create a road line for each line content
                    for (var k = 0; k < content.lines.Count; k++)
                    {
                        var lineContent = content.lines[k];
                        if ((!lineContent.drawOnlyOnTurns || subIntersectionInfo.Count == 2))
                        {
                            if ((!lineContent.drawOnlyWithSameType || needDrawLine))
                            {
                                var roadLine = CreateRoadLine(content.lines[k], correctPoint1, correctEndPoint1, correctEndPoint2, correctPoint2, k);
                                m_roadLines.Add(roadLine);
                            }
                        }
                        
                    }
                }
            }

            if (meshPolygon.Count > 0)
            {
                // The offset -position writes the vertices relative to this object's position.
                MeshUtils.Generate(mesh, meshPolygon, -position);
            }
            else
            {
                mesh.Clear();
            }
        }

        private void CreateTransitionTexture(LineTextureContent lineTextureContent, float angle, Vector3 position)
        {
            // Each texture is created with this object and kept in m_lineTextures.
            var lineTexture = lineTextureContent.Create(this);
            lineTexture.localRotation = Quaternion.Euler(0f, angle, 0f);
            lineTexture.position = position;
            m_lineTextures.Add(lineTexture);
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
