/*
 * Holds a polygon area with optional hole zones keyed by id and builds a triangulated mesh from
 * it. The mesh is rebuilt whenever a hole is added or removed, unless quiet is set, and whenever
 * Update is called. The rebuild offsets the outline by -0.75 and subtracts the holes with Clipper
 * in integer coordinates. It keeps the outer polygon with the most vertices and ear-cuts it
 * together with its inner contours, then applies Delaunay flips and lays the result on the XZ
 * plane. ZoneHasBeenUpdated is invoked after each rebuild.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ClipperLib;
using Geometry;
using TrafficSystem;
using UnityEngine;

namespace DrateLix.Game.Zones
{
    public class Zone
    {
        public Shape shape { get; private set; }
        public Dictionary<ulong, Zone> holes { get; private set; } = new Dictionary<ulong, Zone>();

        private Action<Zone> ZoneHasBeenUpdated;

        public Triangulation triangulation;
        public Mesh mesh;
        public ulong id;

        public Zone(Shape shape, ulong id)
        {
            this.shape = shape;
            this.id = id;
        }

        public bool ContainsPoint(Vector2 point)
        {
            return shape.ContainsPoint(point, PositionInPolygon.inPolygon);
        }

        public void AddHole(Zone zone, bool quiet = false)
        {
            // A hole with an id already present replaces the earlier one. Setting quiet lets
            // callers batch several changes and then call Update once.
            holes[zone.id] = zone;
            if (!quiet)
                UpdateZone();
        }

        public bool RemoveHole(ulong id, bool quiet = false)
        {
            var removed = holes.Remove(id);
            // Rebuilds only if a hole was actually removed.
            if (removed && !quiet)
                UpdateZone();
            return removed;
        }

        public void Update()
        {
            UpdateZone();
        }

        private void UpdateZone()
        {
            ScanZone(this);
            ZoneHasBeenUpdated?.Invoke(this);
        }

        private void ScanZone(Zone zone)
        {
            // Clipper works on integer points, so every coordinate is multiplied by
            // Shape.clipperScale before being converted to IntPoint.
            float scale = Shape.clipperScale;
            Shape offsetedShape = zone.shape.Offset(-0.75f);


            Clipper clipper = new Clipper();

            var polygonPaths = zone.holes.Values.ToList().ConvertAll(z => z.shape.mutablePoints.ConvertPoints(point => new IntPoint(point.x * scale, point.y * scale)));


            clipper.AddPaths(polygonPaths, PolyType.ptClip);
            clipper.AddPath(offsetedShape.mutablePoints.ConvertPoints(point => new IntPoint(point.x * scale, point.y * scale)), PolyType.ptSubject);

            PolyTree polytree = new PolyTree();
            // Subtracts every hole from the offset outline. In the resulting tree, top-level
            // children are outer contours and their children are the inner contours.
            clipper.Execute(ClipType.ctDifference, polytree);

            var polygonsPoints = new List<List<Vector2>>();
            var polygonPoint = new List<Vector2>();

            PolyNode mainPoly = null;
            foreach (PolyNode polyNode in polytree.Childs)
            {
                // Compares vertex counts, not area. The strict < means the first of several
                // equal-count polygons wins, and the other outer polygons are dropped.
                if (mainPoly == null || mainPoly.Contour.Count < polyNode.Contour.Count)
                {
                    mainPoly = polyNode;
                }
            }


            // Only direct children of the chosen polygon become holes in the triangulation.
            for (int i = 0; i < mainPoly.Childs.Count; i++)
            {
                polygonPoint = new List<Vector2>(Shape.PolygonFromClipperPath(mainPoly.Childs[i].Contour));
                polygonsPoints.Add(polygonPoint);
            }

            zone.triangulation = TriangulateShape(Shape.PolygonFromClipperPath(mainPoly.Contour), polygonsPoints);
            zone.mesh = GenerateMeshForTriangulation(zone.triangulation);
        }

        /// <summary>
        /// Generates a mesh for a given triangulation.
        /// The triangles in the triangulation should be counter clockwise 
        /// in order to produce a normal face.
        /// </summary>
        /// <param name="triangulation">The triangulation used to generate the mesh.</param>
        /// <param name="yOffset">Vertical component of the triangulation used when generating the mesh. Can be useful if the mesh overlays another mesh.</param>
        /// <returns>A newly generated mesh.</returns>
        private Mesh GenerateMeshForTriangulation(Triangulation triangulation, float yOffset = 0.0f)
        {
            var triangles = triangulation.Triangles();

            var indices = new int[triangles.Count * 3];
            // Each triangle contributes three indices, written into the preallocated array.
            EarCutLib.EarCut.flattenReversed(triangles, indices);

            // Maps each 2D point (x, y) to (x, yOffset, y), which places the mesh on the
            // horizontal plane.
            var vertices = triangulation.vertices.ConvertPoints(v2 => new Vector3(v2.x, yOffset, v2.y));

            var triangulatedMesh = new Mesh
            {
                vertices = vertices.ToArray(),
                triangles = indices
            };
            triangulatedMesh.RecalculateNormals();
            triangulatedMesh.RecalculateBounds();

            return triangulatedMesh;
        }

        private Triangulation TriangulateShape(List<Vector2> zoneShape, List<List<Vector2>> holes)
        {
            var resultingVertices = new List<Vector2>();
            var constrainedEdges = new List<EarCutLib.TriangleEdge>();

            var triangles = EarCutLib.EarCut.triangulate(zoneShape,
                ref resultingVertices,
                ref constrainedEdges,
                holes);

            var constrainedEdgesList = new List<EarCutLib.TriangleEdge>(zoneShape.Count);
            // Boundary constraint edges come from the outline, matched against the vertices
            // produced by ear cutting.
            Triangulation.BuildConstraintEdgesForShape(resultingVertices, zoneShape, constrainedEdgesList);

            var tri = new Triangulation(resultingVertices.Count, constrainedEdgesList)
            {
                vertices = resultingVertices
            };
            tri.AddTriangles(triangles);

            // Delaunay flips act on the triangulation in place, with the boundary constraint edges
            // passed in when it was built.
            Delaunay.Flip(resultingVertices, tri);

            return tri;
        }
    }
}
