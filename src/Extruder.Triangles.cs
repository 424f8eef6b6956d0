/*
 * Turns wall and joint records into triangles and drives extrusion along a path.
 * ExtrudeMeshAlongPath walks the path points and picks cut angles from the turn at each point.
 * Before every wall after the first it creates a joint with CreateCapBetween, then builds the wall
 * with ExtrudeMeshEdges and triangulates the joint with GenerateEdgesCap; a closed path also gets
 * a closing wall and a joint back to the first wall. GenerateMeshForMeshData replays the stored
 * parts to rebuild every triangle, for example after segments are discarded. MakeEdgesSequential
 * orders the profile edges into a chain that follows the outline.
 */
using System;
using UnityEngine;

/// <summary>
/// Extension ...Extruder.Triangles: Has methods to fill triangles from vertices and edges defined in extension Meshes. Final mesh is generated here
/// </summary>
public partial class ExtrudeOnClick
{
    /// <summary>
    /// Bridges wall1's last ring to wall2's first ring with a closed quad strip, taking the ring
    /// size as half of wall1.vertexCount; both rings must list the profile in the same order.
    /// </summary>
    private void GenerateSimpleWallCap(WallVertexInfo wall1, WallVertexInfo wall2, MeshData meshData)
    {
        int startIndex = 0;
        int endIndex = 0;
        for (int i = 1; i <= (wall1.vertexCount / 2); i++)
        {
            endIndex = ((i == (wall1.vertexCount / 2)) ? 0 : i);

            meshData.triangles.Add(wall1.IndexOfEndVertex(endIndex));
            meshData.triangles.Add(wall1.IndexOfEndVertex(startIndex));
            meshData.triangles.Add(wall2.IndexOfStartVertex(startIndex));

            meshData.triangles.Add(wall1.IndexOfEndVertex(endIndex));
            meshData.triangles.Add(wall2.IndexOfStartVertex(startIndex));
            meshData.triangles.Add(wall2.IndexOfStartVertex(endIndex));

            startIndex = endIndex;
        }

    }

    /// <summary>
    /// Two quads per profile edge: wall1's end ring to the joint ring, then the joint ring to
    /// wall2's start ring. Needs meshData.edges and a joint ring in the same ring-relative order.
    /// </summary>
    private void GenerateCornerWallCap(WallVertexInfo wall1, WallVertexInfo wall2, WallCapVertexInfo capInfo, MeshData meshData)
    {
        for (int i = 0; i < meshData.edges.Count; i++)
        {
            var edge = meshData.edges[i];

            meshData.triangles.Add(wall1.IndexOfEndVertex(edge.vertexIndex[1]));
            meshData.triangles.Add(wall1.IndexOfEndVertex(edge.vertexIndex[0]));
            meshData.triangles.Add(capInfo.IndexOfVertex(edge.vertexIndex[0]));

            meshData.triangles.Add(wall1.IndexOfEndVertex(edge.vertexIndex[1]));
            meshData.triangles.Add(capInfo.IndexOfVertex(edge.vertexIndex[0]));
            meshData.triangles.Add(capInfo.IndexOfVertex(edge.vertexIndex[1]));

            meshData.triangles.Add(capInfo.IndexOfVertex(edge.vertexIndex[1]));
            meshData.triangles.Add(capInfo.IndexOfVertex(edge.vertexIndex[0]));
            meshData.triangles.Add(wall2.IndexOfStartVertex(edge.vertexIndex[0]));

            meshData.triangles.Add(capInfo.IndexOfVertex(edge.vertexIndex[1]));
            meshData.triangles.Add(wall2.IndexOfStartVertex(edge.vertexIndex[0]));
            meshData.triangles.Add(wall2.IndexOfStartVertex(edge.vertexIndex[1]));
        }
    }

    private void GenerateEdgesCap(WallVertexInfo wall1, WallVertexInfo wall2, WallCapVertexInfo capInfo, MeshData meshData)
    {
        // The joint is stored after both walls, the order GenerateMeshForMeshData uses to pair it
        // with its neighbours.
        meshData.generatedParts.Add(capInfo);
        GenerateEdgesCapTriangles(wall1, wall2, capInfo, meshData);
    }

    private void GenerateEdgesCapTriangles(WallVertexInfo wall1, WallVertexInfo wall2, WallCapVertexInfo capInfo, MeshData meshData)
    {
        // Invalid joints and style None add no triangles.
        if (capInfo.valid == false)
        {
            return;
        }
        switch (capInfo.capStyle)
        {
            case JointStyle.Simple:
                GenerateSimpleWallCap(wall1, wall2, meshData);
                break;
            case JointStyle.Corner:
                GenerateCornerWallCap(wall1, wall2, capInfo, meshData);
                break;
        }
    }

    /// <summary>
    /// Builds the joint ring at the end of prevWallInfo for the turn into the new wall. capAngle
    /// adds half the angle between the new wall and the reversed previous wall to the new wall's
    /// heading: going straight gives heading + 90, a square cut, and a 90-degree turn gives heading
    /// + 45. nextEdgeStartAngle is 135 when the two directions differ by 135 or more, else 90.
    /// </summary>
    private WallCapVertexInfo CreateCapBetween(MeshExtrusion.Edge[] meshEdges, Mesh sourceMesh, Vector3 currentWallStart, Vector3 currentWallEnd, WallVertexInfo prevWallInfo, JointStyle jointStyle, MeshData meshData, out float nextEdgeStartAngle, bool useIndividualVertices)
    {
        float startAngleOverlap = Vector3.Angle(currentWallEnd - currentWallStart, prevWallInfo.wallStart - prevWallInfo.wallEnd);
        float endAngleOverlap = Vector3.Angle(currentWallEnd - currentWallStart, prevWallInfo.wallEnd - prevWallInfo.wallStart);
        float capAngle = angleOfSegment(currentWallStart, currentWallEnd) + startAngleOverlap / 2;

        bool corridorWall = true;

        if (endAngleOverlap >= 135)
        {
            nextEdgeStartAngle = 135;
        }
        else
        {
            nextEdgeStartAngle = 90;
        }

        if (!corridorWall)
        {// discontinued angle. We set joint to None sp we just have the previous wall cap
            jointStyle = JointStyle.None;
        }

        return GenerateWallCapVertices(sourceMesh, meshEdges, sourceMesh.vertices, prevWallInfo, jointStyle, capAngle, meshData, useIndividualVertices);
    }

    /// <summary>
    /// Rebuilds all triangles from generatedParts in stored order under the current discards and
    /// rewrites generatedMesh. Triangles are cleared and currentSegmentIndex reset first, so global
    /// discard indices hit the same segments as at build time.
    /// </summary>
    public Mesh GenerateMeshForMeshData(MeshData meshData)
    {
        WallVertexInfo wall1 = null, wall2 = null;
        bool wallIsNew = false;
        meshData.ClearTriangles();
        meshData.currentSegmentIndex = 0;
        for (int i = 0; i < meshData.generatedParts.Count; i++)
        {
            var iPart = meshData.generatedParts[i];
            switch (iPart.partType)
            {
                case GeneratedPartType.Edge:
                    wall1 = wall2;
                    wall2 = iPart as WallVertexInfo;
                    wall2.GenerateTriangles(meshData);
                    wallIsNew = false;
                    break;
                case GeneratedPartType.Joint:
                    var capInfo = iPart as WallCapVertexInfo;
                    // A joint right after another joint is the closing joint of a closed path; it
                    // pairs the most recent wall with the first part, the path's first wall.
                    if(wallIsNew)
                    {
                        wall1 = wall2;
                        wall2 = meshData.generatedParts[0] as WallVertexInfo;
                    }
                    GenerateEdgesCapTriangles(wall1, wall2, capInfo, meshData);
                    wallIsNew = true;
                    break;
            }
        }

        meshData.generatedMesh.vertices = meshData.vertices.ToArray();
        meshData.generatedMesh.triangles = meshData.triangles.ToArray();
        meshData.generatedMesh.uv = meshData.uvs.ToArray();
        meshData.generatedMesh.RecalculateNormals();
        meshData.generatedMesh.RecalculateTangents();
        meshData.generatedMesh.RecalculateBounds();
        return meshData.generatedMesh;
    }

    /// <summary>
    /// Generates a mesh into the provided meshData with the mesh following the path provided as parameter. 
    /// </summary>
    /// <param name="sourceMesh">This corresponds to the shape of the walls/the mesh used to generate the final one</param>
    /// <param name="path">The path is composed of points and segments count. The path generates walls between points. 
    /// The more segments for one point the more vertices get into the final mesh</param>
    /// <param name="closed">set this to true to complete the path at the last node. This is useful for rooms or doors</param>
    /// <param name="jointStyle">This params defines what kind of joint would be geenrated between walls</param>
    /// <param name="discardedSegments">This will mask which segments will not be included into the final mesh</param>
    /// <param name="useIndividualVertices">If false all wall segments will share the vertices. Useful when discardedSegments are used</param>
    /// <returns>The generated mesh data with all vertices, triangles, uvs and directiorns generated</returns>
    public MeshData ExtrudeMeshAlongPath(Mesh sourceMesh, MeshExtrusion.Edge[] meshEdges, System.Collections.Generic.List<PathPoint> path, bool closed, JointStyle jointStyle, System.Collections.Generic.List<int> discardedSegments, bool useIndividualVertices = false)
    {
        if (path.Count < 2)
        {
            return null;
        }
        MeshData meshData = new MeshData(discardedSegments);
        int edges = meshEdges.Length;

        // Full X extent of the profile; ExtrudeMeshEdges uses it as the length of the cut lines it
        // tests for crossing.
        meshData.shapeWidth = sourceMesh.bounds.extents.x * 2;

        // Placeholder, replaced by the first wall before any joint reads it.
        WallVertexInfo wallGenerationInfo = new WallVertexInfo(1);

        WallVertexInfo currentWallGenerationInfo = null;
        WallCapVertexInfo prevWallCapInfo = new WallCapVertexInfo();
        float angleSize = 0;
        WallVertexInfo firstWallGenerationInfo = null;
        float firstAngleSize = 0;
        float currentAngleSize = 0;
        Vector3 p0 = path[0].point;
        Vector3 p1;
        for (int i = 1; i < path.Count; i++)
        {
            p1 = path[i].point;


            float startAngle = 90;
            float endAngle = 90;

            float currentSweepAngle = angleOfSegment(p0, p1);
            // This wall's heading, wrapped into 0..360.
            if (currentSweepAngle < 0)
            {
                currentSweepAngle += 360;
            }

            float sweepAngle = 0;
            // angleSize is the heading of the wall after p1: back to path[0] for a closed path's
            // last wall, or this wall's own heading where an open path ends, which gives no turn.
            if (i == path.Count - 1)
            {
                angleSize = closed ? angleOfSegment(p1, path[0].point) : currentSweepAngle;
            }
            else
            {
                angleSize = angleOfSegment(p1, path[i + 1].point);
                if (angleSize < 0)
                {
                    angleSize += 360;
                }
            }
            if (angleSize < currentSweepAngle)
            {
                angleSize += 360;
            }
            // sweepAngle is the turn at p1 as a heading difference. A negative result or one of
            // 225 or more slants the end cut to sweep/2 - 90, so 270 gives 45; smaller turns keep
            // the square cut and get a joint instead.
            sweepAngle = angleSize - currentSweepAngle;
            if (sweepAngle < 0 || sweepAngle >= 225)
            {
                endAngle = sweepAngle / 2 - 90;
            }

            // From the second wall on, and for the closing wall (i == 0), a joint ring is built at
            // p0 and CreateCapBetween also sets startAngle. firstAngleSize still holds the
            // previous pass's turn, the turn at p0, and the joint is valid only for turns above 0
            // and below 225, so straight runs and sharp turns get no joint triangles.
            if (i > 1 || i == 0)
            {
                currentAngleSize = currentSweepAngle - wallGenerationInfo.wallAngle;

                prevWallCapInfo = CreateCapBetween(meshEdges, sourceMesh, p0, p1, wallGenerationInfo, jointStyle, meshData, out startAngle, useIndividualVertices);

                prevWallCapInfo.valid = firstAngleSize > 0 && firstAngleSize < 225;
            }
            else if (i == 1)
            {
                // The first wall has no joint before it; on an open path its turn stays 0.
                currentAngleSize = currentSweepAngle;

                // On a closed path, the first wall's start corner is the turn from the closing
                // wall. This difference is wrapped into 0..360.
                if (closed)
                {
                    float angleSizePrevWall = angleOfSegment(path[path.Count - 1].point, p0);
                    if (angleSizePrevWall < 0)
                    {
                        angleSizePrevWall += 360;
                    }
                    firstAngleSize = currentAngleSize - angleSizePrevWall;
                    if (firstAngleSize < 0)
                    {
                        firstAngleSize += 360;
                    }
                }
            }
            // A sharp turn at p0 slants the start cut to 90 - turn/2: 270 gives -45, where the
            // previous wall's end cut got 45.
            if (firstAngleSize < 0 || firstAngleSize >= 225)
            {
                startAngle = 90 - firstAngleSize / 2;
            }

            // The wall uses the segment count of its end point; the closing wall (i == 0) uses
            // path[0]'s.
            currentWallGenerationInfo = ExtrudeMeshEdges(sourceMesh, meshEdges, p0, p1, meshData, path[i].segmentsCount, (startAngle), (endAngle), useIndividualVertices);

            // Joint triangles need this wall's first ring, so they follow ExtrudeMeshEdges.
            if (i > 1)
            {
                GenerateEdgesCap(wallGenerationInfo, currentWallGenerationInfo, prevWallCapInfo, meshData);
            }
            else if (i == 1)
            {
                // Kept so the closing joint can join back to it.
                firstWallGenerationInfo = currentWallGenerationInfo;
            }
            else if (i == 0)
            {
                // Closing wall done: its turn is recorded for the final joint and the loop stops.
                GenerateEdgesCap(wallGenerationInfo, currentWallGenerationInfo, prevWallCapInfo, meshData);
                firstAngleSize = sweepAngle;
                break;
            }
            p0 = p1;
            wallGenerationInfo = currentWallGenerationInfo;
            // Becomes the turn at the next wall's start.
            firstAngleSize = sweepAngle;

            // After a closed path's last point, i is set to -1 so the loop's increment runs one
            // more pass with i == 0, building the wall from the last point back to path[0].
            if (closed && i == path.Count-1)
            {
                i = -1;
            }
        }

        // Joint from the closing wall into the first wall, under the same 0 to 225 turn rule.
        if (closed && firstWallGenerationInfo != null)
        {
            float nextEdgeStartAngle;
            prevWallCapInfo = CreateCapBetween(meshEdges, sourceMesh, firstWallGenerationInfo.wallStart, firstWallGenerationInfo.wallEnd, currentWallGenerationInfo, jointStyle, meshData, out nextEdgeStartAngle, useIndividualVertices);
            prevWallCapInfo.valid = firstAngleSize > 0 && firstAngleSize < 225;
            GenerateEdgesCap(currentWallGenerationInfo, firstWallGenerationInfo, prevWallCapInfo, meshData);
        }

        // Triangles were appended as walls and joints were built; only the mesh arrays remain.
        meshData.generatedMesh.vertices = meshData.vertices.ToArray();
        meshData.generatedMesh.triangles = meshData.triangles.ToArray();
        meshData.generatedMesh.uv = meshData.uvs.ToArray();
        meshData.generatedMesh.RecalculateNormals();
        meshData.generatedMesh.RecalculateTangents();
        meshData.generatedMesh.RecalculateBounds();
        return meshData;
    }

    /// <summary>
    /// Builds sequential profile edges and delegates; paths with fewer than two points return null
    /// before any edge work.
    /// </summary>
    public MeshData ExtrudeMeshAlongPath(Mesh sourceMesh, System.Collections.Generic.List<PathPoint> path, bool closed, JointStyle jointStyle, System.Collections.Generic.List<int> discardedSegments, bool useIndividualVertices = false)
    {
        if (path.Count < 2)
        {
            return null;
        }
        MeshExtrusion.Edge[] meshEdges = BuildManifoldEdgesForMesh(sourceMesh, true);
        return ExtrudeMeshAlongPath(sourceMesh, meshEdges, path, closed, jointStyle, discardedSegments, useIndividualVertices);
    }

    /// <summary>
    /// Gets the profile's manifold edges from MeshExtrusion.BuildManifoldEdges and can chain them
    /// so each edge starts where the previous one ends.
    /// </summary>
    public static MeshExtrusion.Edge[] BuildManifoldEdgesForMesh(Mesh sourceMesh, bool makeEdgesSequential)
    {
		var edges = MeshExtrusion.BuildManifoldEdges(sourceMesh);
		if (makeEdgesSequential)
		{
			edges = MakeEdgesSequential(edges);
		}
		return edges;
	}

    /// <summary>
    /// Chains edges from meshEdges[0]: at the current edge's second vertex it takes another edge
    /// starting there, or the Reversed form of one ending there, so (0,1),(2,1) yields (0,1)
    /// followed by (2,1) reversed. The chain stops at the first vertex with no continuation,
    /// leaving later entries of the result unset. meshEdges must not be empty.
    /// </summary>
    private static MeshExtrusion.Edge[] MakeEdgesSequential(MeshExtrusion.Edge[] meshEdges)
    {
        MeshExtrusion.Edge[] sortedEdges = new MeshExtrusion.Edge[meshEdges.Length];
        int sortedIndex = 0;
        int lastEdgeIndex = 0;
        sortedEdges[sortedIndex] = meshEdges[sortedIndex];
        while (sortedIndex < meshEdges.Length - 1)
        {
            var edge = sortedEdges[sortedIndex];
            bool found = false;
            for (int i = 0; i < meshEdges.Length; i++)
            {
                if (i == lastEdgeIndex)
                {
                    continue;
                }
                if (edge.vertexIndex[1] == meshEdges[i].vertexIndex[0])
                {
                    sortedEdges[sortedIndex + 1] = meshEdges[i];
                    found = true;
                }
                else if (edge.vertexIndex[1] == meshEdges[i].vertexIndex[1])
                {
                    sortedEdges[sortedIndex + 1] = meshEdges[i].Reversed;
                    found = true;
                }
                if (found)
                {
                    lastEdgeIndex = i;
                    sortedIndex++;
                    break;
                }
            }
            if (!found)
            {
                break;
            }
        }
        return sortedEdges;
    }
}
