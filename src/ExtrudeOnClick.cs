/*
 * Builds extruded meshes by copying the cross-section in m_srcMesh along straight walls and
 * assigning the result to this object's MeshFilter. Extrude_mesh walks the points list and calls
 * ExtrudeMesh for each consecutive pair to append one wall of rings to a shared MeshData. Between
 * walls it asks GenerateWallCapVertices for joint vertices, which GenerateEdgesCap then
 * triangulates. ExtrudeMeshEdges is the richer wall builder behind ExtrudeMeshAlongPath: it slants
 * the end rings by cut angles, records the profile's edge layout in MeshData and registers the
 * wall as a generated part. Extrude_old and the void ExtrudeMesh overload each build a whole mesh
 * in one call.
 */
using System.Collections.Generic;
using UnityEngine;

public partial class ExtrudeOnClick : MonoBehaviour
{
    /// <summary>
    /// Cross-section mesh that Extrude_mesh and Extrude_old sweep into walls.
    /// </summary>
    [SerializeField]
    Mesh m_srcMesh;
    #region MonoBehaviour

    private void OnMouseDown()
    {
    }
    #endregion // MonoBehaviour
    /// <summary>
    /// Number of steps Extrude_old takes; ExtrudeMesh and ExtrudeMeshEdges read it only to fill
    /// vertInfo.vertexCount.
    /// </summary>
    public int segments = 1;
    /// <summary>
    /// Passed through to MeshExtrusion.ExtrudeMesh by Extrude_old.
    /// </summary>
    public bool invertFaces = false;
    public float extrusionLength = 1.0f;
    public bool autoCalculateOrientation = true;
    /// <summary>
    /// Scene objects whose world positions Extrude_mesh joins in list order, one wall per
    /// consecutive pair.
    /// </summary>
    [SerializeField]
    List<GameObject> points;

    /// <summary>
    /// World position and local-to-world matrix of this transform at one step of Extrude_old.
    /// </summary>
    private class ExtrudedSection
    {
        public Vector3 point;
        public Matrix4x4 matrix;
    }

    #region Extrude

    /// <summary>
    /// Records 1 + segments snapshots of this transform while moving it along its forward axis by
    /// 1/segments per step, so segments = 4 gives five sections 0.25 apart and leaves the object
    /// one unit further forward. Sections are inserted at index 0, so the list runs from the last
    /// position back to the first. MeshExtrusion.ExtrudeMesh then sweeps m_srcMesh through the
    /// resulting matrices into this object's mesh.
    /// </summary>
    private void Extrude_old()
    {
        Vector3 extrusionDirection = transform.forward;

        List<ExtrudedSection> extrusionSections = new List<ExtrudedSection>();
        ExtrudedSection eSection = new ExtrudedSection();
        eSection.point = transform.position;
        eSection.matrix = transform.localToWorldMatrix;
        extrusionSections.Insert(0, eSection);

        for (int i = 0; i < segments; i++)
        {
            transform.position += extrusionDirection * 1f / segments;
            eSection = new ExtrudedSection();
            eSection.point = transform.position;
            eSection.matrix = transform.localToWorldMatrix;
            extrusionSections.Insert(0, eSection);
        }

        // Taken after the loop, so every section matrix is relative to the final position.
        Matrix4x4 worldToLocal = transform.worldToLocalMatrix;
        Quaternion extruddedRot = Quaternion.LookRotation(-extrusionDirection, Vector3.up);

        Matrix4x4[] extrusion = new Matrix4x4[extrusionSections.Count];
        for (int i = 0; i < extrusionSections.Count; i++)
            extrusion[i] = worldToLocal * Matrix4x4.TRS(extrusionSections[i].point, extruddedRot, Vector3.one);
        MeshExtrusion.ExtrudeMesh(m_srcMesh, GetComponent<MeshFilter>().mesh, extrusion, null, invertFaces);
    }

    /// <summary>
    /// Heading of start→end in the XZ plane in degrees, from -180 to 180, with Y ignored. The sign
    /// is flipped from Atan2 so that Quaternion.Euler(0, angle, 0) turns +X onto the segment
    /// direction: a segment along +X gives 0 and one along +Z gives -90. Callers that need 0..360
    /// add 360 to negative results.
    /// </summary>
    float angleOfSegment(Vector3 start, Vector3 end)
    {
        Vector3 vect = end - start;
        return -Mathf.Atan2(vect.z, vect.x) * (180f / Mathf.PI);
    }

    #endregion

    /// <summary>
    /// Appends one wall from edgeStart to edgeEnd, in local coordinates, as segmentsCount + 1 rings
    /// of profile vertices, triangulates it and adds it to meshData.generatedParts. A ring holds
    /// one vertex per distinct profile vertex the edges touch, or two per edge when
    /// useIndividualVertices is set. startAngle and endAngle set the yaw of the first and last ring
    /// relative to the wall, 90 being a square cut. If meshData.edges is null on entry, this wall
    /// defines it, and later walls and joints index into that layout.
    /// </summary>
    private WallVertexInfo ExtrudeMeshEdges(Mesh srcMesh, MeshExtrusion.Edge[] edges, Vector3 edgeStart, Vector3 edgeEnd, MeshData meshData, int segmentsCount, float startAngle, float endAngle, bool useIndividualVertices)
    {
        Vector3 step = (edgeEnd - edgeStart) / segmentsCount;
        // Three copies of the profile: the start cut, the square middle rings and the end cut.
        Vector3[] faceVertices = (Vector3[])srcMesh.vertices.Clone();
        Vector3[] middleVertices = (Vector3[])srcMesh.vertices.Clone();
        Vector3[] backVertices = (Vector3[])srcMesh.vertices.Clone();

        int edgesCount = edges.Length;

        WallVertexInfo vertInfo = new WallVertexInfo(segmentsCount);
        vertInfo.baseVertexIndex = meshData.vertices.Count;
        vertInfo.vertexCount = edges.Length * (segments + 1);
        vertInfo.wallStart = edgeStart;
        vertInfo.wallEnd = edgeEnd;
        vertInfo.wallAngle = angleOfSegment(edgeStart, edgeEnd);
        // Wrapped into 0..360 to match the headings ExtrudeMeshAlongPath subtracts it from.
        if (vertInfo.wallAngle < 0)
        {
            vertInfo.wallAngle += 360;
        }
        Vector3 lineStart, lineEnd;
        // Maps a profile vertex to the meshData index it received in the current ring, or -1;
        // cleared per ring, so rings never share vertices.
        int[] firstVertIndex = new int[faceVertices.Length];
        bool generatePartEdges = false;
        // Only a wall built on a MeshData without edges records the layout; later walls keep it.
        if (meshData.edges == null)
        {
            meshData.edges = new System.Collections.Generic.List<MeshExtrusion.Edge>(edges.Length);
            generatePartEdges = true;
        }
        // Index of this wall's first vertex; ring-relative edge indices and segment bases are
        // measured from it.
        int baseEdgeIndex = meshData.vertices.Count;
        int edgeVertIndex = baseEdgeIndex;
        bool debugEdges = true;

        int edgeIndex0, edgeIndex1;

        Vector2[] srcUVs = srcMesh.uv;

        Vector3[][] verticesGroups = new Vector3[][]{ faceVertices, middleVertices, backVertices };
        float[] verticesAxisScale = new float[3];
        float[] verticesAngles = new float[] { startAngle, 90, endAngle };
        Matrix4x4 verticesTransform = new Matrix4x4();

        // Stretch along the profile's X so a cut at angle a keeps the square-cut width: 1/cos(90 -
        // a). At 90 the scale is 1, at 45 about 1.414, and it grows without bound as a nears 0 or
        // 180.
        for (int j = 0; j < verticesGroups.Length; j++)
        {
            float segmentAngle = 90 - verticesAngles[j];
            verticesAxisScale[j] = 1 / Mathf.Cos(segmentAngle * Mathf.Deg2Rad);
        }

        // Start and end cuts as lines spanning the profile width (shapeWidth times the cut scale)
        // from each end point. If they cross, as on a short wall with steep cuts, the start cut is
        // re-aimed by the heading from edgeStart to the far end of the end cut and its scale
        // recomputed. Both lines are drawn in world space for 5 seconds.
        Line firstWall = new Line(edgeStart, Quaternion.Euler(0, vertInfo.wallAngle + startAngle, 0) * new Vector3(-meshData.shapeWidth * verticesAxisScale[0], 0, 0) + edgeStart);
        Line lastWall = new Line(edgeEnd, Quaternion.Euler(0, vertInfo.wallAngle + endAngle, 0) * new Vector3(-meshData.shapeWidth * verticesAxisScale[2], 0, 0) + edgeEnd);
        if (Geometry.Utils.CheckIntersections(firstWall, lastWall))
        {
            Debug.DrawLine(transform.TransformPoint(firstWall.p0), transform.TransformPoint(firstWall.p1), Color.green, 5f);
            Debug.DrawLine(transform.TransformPoint(lastWall.p0), transform.TransformPoint(lastWall.p1), Color.red, 5f);

            Debug.DrawLine(transform.TransformPoint(edgeStart), transform.TransformPoint(lastWall.p1), Color.red, 5f);
            verticesAngles[0] = angleOfSegment(edgeStart, lastWall.p1) - vertInfo.wallAngle;
            float segmentAngle = 90 - verticesAngles[0];
            verticesAxisScale[0] = 1 / Mathf.Cos(segmentAngle * Mathf.Deg2Rad);
        }
        // Each copy is rotated, and for the cuts stretched, so the profile's X axis lies at
        // wallAngle plus its cut angle; 90 places it perpendicular to the wall.
        for (int j = 0; j < verticesGroups.Length; j++)
        {
            verticesTransform.SetTRS(Vector3.zero, Quaternion.Euler(0, vertInfo.wallAngle + verticesAngles[j], 0), new Vector3(verticesAxisScale[j], 1, 1));
            for (int i = 0; i < verticesGroups[j].Length; i++)
            {
                verticesGroups[j][i] = verticesTransform.MultiplyPoint3x4(verticesGroups[j][i]);
            }
        }

        int lastEdgeCount = -1;

        // Ring aStep sits at edgeStart + step * aStep; ring 0 takes the start cut, ring
        // segmentsCount the end cut and any ring between the square copy.
        for (int aStep = 0; aStep <= segmentsCount; aStep++)
        {
            for (int iStep = 0; iStep < firstVertIndex.Length; iStep++)
            {
                firstVertIndex[iStep] = -1;
            }

            Vector3 stepDisplacement = edgeStart + (step * aStep);
            Vector3[] currentVertices;
            Color stepColor;

            if (aStep == 0)
            {
                currentVertices = faceVertices;
                stepColor = Color.green;
            }
            else if (aStep == segmentsCount)
            {
                currentVertices = backVertices;
                stepColor = Color.red;
            }
            else
            {
                currentVertices = middleVertices;
                stepColor = Color.yellow;
            }
            for (int e = 0; e < edgesCount; e++)
            {
                var edge = edges[e];
                // An endpoint gets a new vertex the first time this ring meets it, or every time
                // with useIndividualVertices; otherwise its earlier index is reused.
                if (firstVertIndex[edge.vertexIndex[0]] == -1 || useIndividualVertices)
                {
                    lineStart = currentVertices[edge.vertexIndex[0]] + stepDisplacement;
                    firstVertIndex[edge.vertexIndex[0]] = edgeVertIndex;
                    meshData.vertices.Add(lineStart);
                    if (srcUVs.Length > 0)
                    {
                        var uv = srcUVs[edge.vertexIndex[0]];
                        // U is 0 on even rings and 1 on odd ones, so each segment spans the full U
                        // range; V keeps the source value.
                        uv[0] = (aStep % 2);
                        meshData.uvs.Add(uv);
                    }
                    edgeIndex0 = edgeVertIndex;
                    edgeVertIndex++;
                }
                else
                {
                    edgeIndex0 = firstVertIndex[edge.vertexIndex[0]];
                    lineStart = meshData.vertices[edgeIndex0];
                }
                if (firstVertIndex[edge.vertexIndex[1]] == -1 || useIndividualVertices)
                {
                    lineEnd = currentVertices[edge.vertexIndex[1]] + stepDisplacement;
                    firstVertIndex[edge.vertexIndex[1]] = edgeVertIndex;
                    meshData.vertices.Add(lineEnd);
                    if (srcUVs.Length > 0)
                    {
                        var uv = srcUVs[edge.vertexIndex[1]];
                        uv[0] = (aStep % 2);
                        meshData.uvs.Add(uv);
                    }
                    edgeIndex1 = edgeVertIndex;
                    edgeVertIndex++;
                }
                else
                {
                    edgeIndex1 = firstVertIndex[edge.vertexIndex[1]];
                    lineEnd = meshData.vertices[edgeIndex1];
                }

                // During the first ring only, and only if this wall created meshData.edges, each
                // edge is stored with indices relative to the ring's first vertex. Every ring of
                // the wall repeats the same vertex pattern, so these indices fit all its rings.
                if (lastEdgeCount == -1 && generatePartEdges)
                {
                    var meshEdge = new MeshExtrusion.Edge();
                    meshEdge.vertexIndex[0] = edgeIndex0 - baseEdgeIndex;
                    meshEdge.vertexIndex[1] = edgeIndex1 - baseEdgeIndex;
                    meshData.edges.Add(meshEdge);
                }
                if (debugEdges)
                {
                    lineStart = transform.TransformPoint(lineStart);
                    lineEnd = transform.TransformPoint(lineEnd);
                    Debug.DrawLine(lineStart, lineEnd, stepColor, 5);
                }
            }
            // One ring's vertex count: a closed four-vertex profile gives 4, or 8 with
            // useIndividualVertices.
            if (lastEdgeCount == -1)
            {
                lastEdgeCount = edgeVertIndex - baseEdgeIndex;
            }
        }

        // Segment i spans rings i and i+1: its vertexCount covers both, so IndexOfEndVertex(k) is
        // the same profile vertex one ring later. With 4 vertices per ring from index 10, segment
        // 1 starts at 14 and its end vertex for k = 2 is 20.
        for (int i = 0; i < segmentsCount; i++)
        {
            var segmentInfo = new WallSegmentVertexInfo();
            segmentInfo.segmentStart = edgeStart + step * i;
            segmentInfo.segmentEnd = (segmentInfo.segmentStart + step);
            segmentInfo.baseVertexIndex = (baseEdgeIndex + i * lastEdgeCount);
            segmentInfo.vertexCount = lastEdgeCount * 2;
            vertInfo.AddSegment(segmentInfo);
        }
        vertInfo.GenerateTriangles(meshData);
        meshData.generatedParts.Add(vertInfo);
        return vertInfo;
    }

    /// <summary>
    /// Wall builder used by Extrude_mesh: converts the world end points to local space, rebuilds
    /// manifold edges from srcMesh and appends segmentsCount + 1 rings with no cut scaling, UVs or
    /// recorded edge layout. It triangulates the wall but does not add it to
    /// meshData.generatedParts, and wallAngle stays in -180..180.
    /// </summary>
    private WallVertexInfo ExtrudeMesh(Mesh srcMesh, Vector3 edgeStart, Vector3 edgeEnd, MeshData meshData, int segmentsCount, float startAngle, float endAngle)
    {
        edgeStart = transform.InverseTransformPoint(edgeStart);
        edgeEnd = transform.InverseTransformPoint(edgeEnd);
        Vector3 step = (edgeEnd - edgeStart) / segmentsCount;
        MeshExtrusion.Edge[] edges = MeshExtrusion.BuildManifoldEdges(srcMesh);
        Vector3[] faceVertices = (Vector3[])srcMesh.vertices.Clone();
        Vector3[] middleVertices = (Vector3[])srcMesh.vertices.Clone();
        Vector3[] backVertices = (Vector3[])srcMesh.vertices.Clone();

        WallVertexInfo vertInfo = new WallVertexInfo(segmentsCount);
        vertInfo.baseVertexIndex = meshData.vertices.Count;
        vertInfo.vertexCount = edges.Length * (segments + 1);
        vertInfo.wallStart = edgeStart;
        vertInfo.wallEnd = edgeEnd;
        vertInfo.wallAngle = angleOfSegment(edgeStart, edgeEnd);

        Vector3 lineStart, lineEnd;
        int[] firstVertIndex = new int[faceVertices.Length];
        int baseEdgeIndex = meshData.vertices.Count;
        int edgeVertIndex = baseEdgeIndex;
        bool debugEdges = false;

        int edgeIndex0, edgeIndex1;

        Vector3[][] verticesGroups = new Vector3[][] { faceVertices, middleVertices, backVertices };
        float[] verticesAngles = new float[] { startAngle, 90, endAngle };
        Matrix4x4 verticesTransform = new Matrix4x4();

        // Rotation only: the profile's X axis is set to wallAngle plus the cut angle.
        for (int j = 0; j < verticesGroups.Length; j++)
        {
            verticesTransform.SetTRS(Vector3.zero, Quaternion.Euler(0, vertInfo.wallAngle + verticesAngles[j], 0), Vector3.one);
            for (int i = 0; i < verticesGroups[j].Length; i++)
            {
                verticesGroups[j][i] = verticesTransform.MultiplyPoint3x4(verticesGroups[j][i]);
            }
        }

        for (int aStep = 0; aStep <= segmentsCount; aStep++)
        {
            for (int iStep = 0; iStep < firstVertIndex.Length; iStep++)
            {
                firstVertIndex[iStep] = -1;
            }

            Vector3 stepDisplacement = edgeStart + (step * aStep);
            Vector3[] currentVertices;
            Color stepColor;

            if (aStep == 0)
            {
                currentVertices = faceVertices;
                stepColor = Color.green;
            }
            else if (aStep == segmentsCount)
            {
                currentVertices = backVertices;
                stepColor = Color.red;
            }
            else
            {
                currentVertices = middleVertices;
                stepColor = Color.yellow;
            }
            for (int e = 0; e < edges.Length; e++)
            {
                var edge = edges[e];
                if (firstVertIndex[edge.vertexIndex[0]] == -1)
                {
                    lineStart = currentVertices[edge.vertexIndex[0]] + stepDisplacement;
                    firstVertIndex[edge.vertexIndex[0]] = edgeVertIndex;
                    meshData.vertices.Add(lineStart);
                    edgeIndex0 = edgeVertIndex;
                    edgeVertIndex++;
                }
                else
                {
                    edgeIndex0 = firstVertIndex[edge.vertexIndex[0]];
                    lineStart = meshData.vertices[edgeIndex0];
                }
                if (firstVertIndex[edge.vertexIndex[1]] == -1)
                {
                    lineEnd = currentVertices[edge.vertexIndex[1]] + stepDisplacement;
                    firstVertIndex[edge.vertexIndex[1]] = edgeVertIndex;
                    meshData.vertices.Add(lineEnd);
                    edgeIndex1 = edgeVertIndex;
                    edgeVertIndex++;
                }
                else
                {
                    edgeIndex1 = firstVertIndex[edge.vertexIndex[1]];
                    lineEnd = meshData.vertices[edgeIndex1];
                }

                if (debugEdges)
                {
                    lineStart = transform.TransformPoint(lineStart);
                    lineEnd = transform.TransformPoint(lineEnd);
                    Debug.DrawLine(lineStart, lineEnd, stepColor, 5);
                }
            }
        }

        // Bases step by edges.Length, which equals the vertices per ring when the edges form
        // closed loops, since each vertex then ends exactly two edges.
        for (int i = 0; i < segmentsCount; i++)
        {
            var segmentInfo = new WallSegmentVertexInfo();
            segmentInfo.segmentStart = edgeStart + step * i;
            segmentInfo.segmentEnd = (segmentInfo.segmentStart + step);
            segmentInfo.baseVertexIndex = (baseEdgeIndex + i * edges.Length);
            segmentInfo.vertexCount = edges.Length * 2;
            vertInfo.AddSegment(segmentInfo);
        }
        // Extrude_mesh never sets meshData.edges, so this takes the ring-order quad strip path.
        vertInfo.GenerateTriangles(meshData);
        return vertInfo;
    }

    /// <summary>
    /// Builds a single-span mesh from edgeStart to edgeEnd and replaces the MeshFilter's mesh. Each
    /// distinct profile vertex becomes a front/back pair at slots 2k and 2k+1, and each manifold
    /// edge a quad between its front and back copies.
    /// </summary>
    private void ExtrudeMesh(Mesh srcMesh, Vector3 edgeStart, Vector3 edgeEnd)
    {
        edgeStart = transform.InverseTransformPoint(edgeStart);
        edgeEnd = transform.InverseTransformPoint(edgeEnd);
        MeshExtrusion.Edge[] edges = MeshExtrusion.BuildManifoldEdges(srcMesh);
        Vector3[] srcVertices = srcMesh.vertices;
        Mesh mesh = new Mesh();
        // Two slots per distinct vertex; for closed loops the distinct count equals the edge
        // count, so the array fills exactly.
        Vector3[] vertices = new Vector3[edges.Length * 2];
        int[] triangles = new int[edges.Length * 2 * 3];
        Vector3 frontStart, frontEnd, backStart, backEnd;
        int[] firstVertIndex = new int[srcVertices.Length];
        for (int i = 0; i < firstVertIndex.Length; i++)
        {
            firstVertIndex[i] = -1;
        }
        int vertIndex = 0;
        int triangleIndex = 0;
        bool debugEdges = false;
        int edgeIndex0, edgeIndex1;

        // Turns the profile's X axis perpendicular to the wall (heading + 90).
        Matrix4x4 verticesTransform = Matrix4x4.TRS(Vector3.zero, Quaternion.Euler(0, angleOfSegment(edgeStart, edgeEnd) + 90, 0), Vector3.one);
        for (int i = 0; i < srcVertices.Length; i++)
        {
            srcVertices[i] = verticesTransform.MultiplyPoint3x4(srcVertices[i]);
        }

        for (int e = 0; e < edges.Length; e++)
        {
            var edge = edges[e];
            if (firstVertIndex[edge.vertexIndex[0]] == -1)
            {
                frontStart = srcVertices[edge.vertexIndex[0]] + edgeStart;
                backStart = srcVertices[edge.vertexIndex[0]] + edgeEnd;
                firstVertIndex[edge.vertexIndex[0]] = vertIndex;
                vertices[vertIndex * 2] = frontStart;
                vertices[vertIndex * 2 + 1] = backStart;
                edgeIndex0 = vertIndex;
                vertIndex++;
            }
            else
            {
                edgeIndex0 = firstVertIndex[edge.vertexIndex[0]];
                frontStart = vertices[edgeIndex0 * 2];
                backStart = vertices[edgeIndex0 * 2 + 1];
            }
            if (firstVertIndex[edge.vertexIndex[1]] == -1)
            {
                frontEnd = srcVertices[edge.vertexIndex[1]] + edgeStart;
                backEnd = srcVertices[edge.vertexIndex[1]] + edgeEnd;
                firstVertIndex[edge.vertexIndex[1]] = vertIndex;
                vertices[vertIndex * 2] = frontEnd;
                vertices[vertIndex * 2 + 1] = backEnd;
                edgeIndex1 = vertIndex;
                vertIndex++;
            }
            else
            {
                edgeIndex1 = firstVertIndex[edge.vertexIndex[1]];
                frontEnd = vertices[edgeIndex1 * 2];
                backEnd = vertices[edgeIndex1 * 2 + 1];
            }

            // Quad for this edge: (front0, back0, front1) and (front1, back0, back1).
            triangles[triangleIndex++] = edgeIndex0 * 2;
            triangles[triangleIndex++] = edgeIndex0 * 2 + 1;
            triangles[triangleIndex++] = edgeIndex1 * 2;
            triangles[triangleIndex++] = edgeIndex1 * 2;
            triangles[triangleIndex++] = edgeIndex0 * 2 + 1;
            triangles[triangleIndex++] = edgeIndex1 * 2 + 1;

            if (debugEdges)
            {
                frontStart = transform.TransformPoint(frontStart);
                frontEnd = transform.TransformPoint(frontEnd);
                Debug.DrawLine(frontStart, frontEnd, Color.green, 5);
                backStart = transform.TransformPoint(backStart);
                backEnd = transform.TransformPoint(backEnd);
                Debug.DrawLine(backStart, backEnd, Color.red, 5);
            }
        }
        mesh.vertices = vertices;
        mesh.triangles = triangles;
        mesh.RecalculateBounds();
        GetComponent<MeshFilter>().mesh = mesh;
    }

    /// <summary>
    /// Adds one joint ring at the end of curWallInfo, yawed to capAngle and stretched along X by
    /// 1/cos(capAngle - (wallAngle + 90)), so capAngle = wallAngle + 90 gives scale 1. srcVertices
    /// is rewritten in place, so each call needs its own copy. Vertices follow the same first-seen
    /// order as a wall ring, which lets GenerateCornerWallCap address them with meshData.edges
    /// indices. U is fixed at 0.5, and capInfo.valid is left for the caller.
    /// </summary>
    private WallCapVertexInfo GenerateCornerWallVertices(Mesh srcMesh, MeshExtrusion.Edge[] meshEdges, Vector3[] srcVertices, WallVertexInfo curWallInfo, float capAngle, MeshData meshData, bool useIndividualVertices)
    {
        WallCapVertexInfo capInfo = new WallCapVertexInfo();
        capInfo.capStyle = JointStyle.Corner;
        capInfo.capAngle = capAngle;

        float segmentAngle = capAngle - (curWallInfo.wallAngle + 90);
        float verticesAxisScale = 1 / Mathf.Cos(segmentAngle * Mathf.Deg2Rad);

        Matrix4x4 verticesTransform = Matrix4x4.TRS(curWallInfo.wallEnd, Quaternion.Euler(0, capAngle, 0), new Vector3(verticesAxisScale, 1, 1));
        for (int i = 0; i < srcVertices.Length; i++)
        {
            srcVertices[i] = verticesTransform.MultiplyPoint3x4(srcVertices[i]);
        }

        capInfo.baseVertexIndex = meshData.vertices.Count;
        capInfo.vertexCount = meshEdges.Length;

        int[] firstVertIndex = new int[srcVertices.Length];
        for (int i = 0; i < firstVertIndex.Length; i++)
        {
            firstVertIndex[i] = -1;
        }
        Vector3 lineStart, lineEnd;
        int edgeVertIndex = meshData.vertices.Count;
        int edgeIndex0, edgeIndex1;

        Vector2[] srcUVs = srcMesh.uv;

        bool debugEdges = false;

        for (int e = 0; e < meshEdges.Length; e++)
        {
            var edge = meshEdges[e];
            if (firstVertIndex[edge.vertexIndex[0]] == -1 || useIndividualVertices)
            {
                lineStart = new Vector3(srcVertices[edge.vertexIndex[0]].x, srcVertices[edge.vertexIndex[0]].y, srcVertices[edge.vertexIndex[0]].z);
                firstVertIndex[edge.vertexIndex[0]] = edgeVertIndex;
                meshData.vertices.Add(lineStart);
                if (srcUVs.Length > 0)
                {
                    var uv = srcUVs[edge.vertexIndex[0]];
                    uv[0] = 0.5f;
                    meshData.uvs.Add(uv);
                }
                edgeVertIndex++;
            }
            else
            {
                edgeIndex0 = firstVertIndex[edge.vertexIndex[0]];
                lineStart = new Vector3(meshData.vertices[edgeIndex0].x, meshData.vertices[edgeIndex0].y, meshData.vertices[edgeIndex0].z);
            }
            if (firstVertIndex[edge.vertexIndex[1]] == -1 || useIndividualVertices)
            {
                lineEnd = new Vector3(srcVertices[edge.vertexIndex[1]].x, srcVertices[edge.vertexIndex[1]].y, srcVertices[edge.vertexIndex[1]].z);
                firstVertIndex[edge.vertexIndex[1]] = edgeVertIndex;
                meshData.vertices.Add(lineEnd);
                if (srcUVs.Length > 0)
                {
                    var uv = srcUVs[edge.vertexIndex[1]];
                    uv[0] = 0.5f;
                    meshData.uvs.Add(uv);
                }
                edgeVertIndex++;
            }
            else
            {
                edgeIndex1 = firstVertIndex[edge.vertexIndex[1]];
                lineEnd = meshData.vertices[edgeIndex1];
            }
            if (debugEdges)
            {
                lineStart = transform.TransformPoint(lineStart);
                lineEnd = transform.TransformPoint(lineEnd);
                Debug.DrawLine(lineStart, lineEnd, Color.magenta, 5);
            }
        }
        return capInfo;
    }

    /// <summary>
    /// Only Corner creates vertices; other styles return a record with baseVertexIndex -1, so
    /// Simple bridges the walls' own rings and None adds nothing.
    /// </summary>
    private WallCapVertexInfo GenerateWallCapVertices(Mesh srcMesh, MeshExtrusion.Edge[] meshEdges, Vector3[] srcVertices, WallVertexInfo curWallInfo, JointStyle wallCapStyle, float capAngle, MeshData meshData, bool useIndividualVertices)
    {
        switch (wallCapStyle)
        {
            case JointStyle.Corner:
                return GenerateCornerWallVertices(srcMesh, meshEdges, srcVertices, curWallInfo, capAngle, meshData, useIndividualVertices);
            default:
                var capInfo = new WallCapVertexInfo();
                capInfo.capStyle = wallCapStyle;
                capInfo.baseVertexIndex = -1;
                return capInfo;
        }
    }
    #region extrude

    /// <summary>
    /// Rebuilds this object's mesh from points: one two-segment wall per consecutive pair, with
    /// joint vertices made before every wall after the first. points must hold at least one entry;
    /// with exactly one, an empty mesh is assigned. Only vertices and triangles are written.
    /// </summary>
    private void Extrude_mesh()
    {
        Vector3 p0 = points[0].transform.position;
        Vector3 p1;
        MeshData meshData = new MeshData(null);
        MeshExtrusion.Edge[] meshEdges = MeshExtrusion.BuildManifoldEdges(m_srcMesh);
        int edges = meshEdges.Length;

        WallVertexInfo wallGenerationInfo = new WallVertexInfo(1);

        WallCapVertexInfo prevWallCapInfo = new WallCapVertexInfo();
        JointStyle jointType = JointStyle.None, wallCapStyle = jointType;
        float capAngle = 0, nextWallAngle = 0;

        for (int i = 1; i < points.Count; i++)
        {
            p1 = points[i].transform.position;

            bool invert = false;
            float startAngle = 0;
            float endAngle = 90;
            float segmentAngle = angleOfSegment(transform.InverseTransformPoint(p0), transform.InverseTransformPoint(p1));
            if (i != points.Count - 1)// fitAngle
            {
                // A turn of 135 degrees or more into the next wall slants this wall's end cut: 150
                // gives an end angle of 60.
                nextWallAngle = Vector3.Angle(p1 - p0, points[i + 1].transform.position - p1);
                if (nextWallAngle >= 135)
                {
                    endAngle = (nextWallAngle - 90);
                }
            }

            if (i > 1)
            {
                // Measured against the previous wall's stored local end points; capAngle adds half
                // the angle between this wall and the reversed previous wall to this wall's
                // heading.
                Vector3 localSegment = transform.InverseTransformPoint(p1) - transform.InverseTransformPoint(p0);
                float startAngleOverlap = Vector3.Angle(localSegment, wallGenerationInfo.wallStart - wallGenerationInfo.wallEnd);
                startAngle = Vector3.Angle(localSegment, wallGenerationInfo.wallEnd - wallGenerationInfo.wallStart);
                capAngle = segmentAngle + startAngleOverlap / 2;

                bool corridorWall = segmentAngle > wallGenerationInfo.wallAngle && startAngle < 135;
                // A turn of 135 or more starts the wall with a cut of startAngle instead of a
                // square one.
                if (startAngle >= 135)
                {
                    invert = true;
                    Debug.Log("(" + (i - 1) + ")Inverted Cap");
                    
                }

                if (corridorWall)
                {// regular angle
                    wallCapStyle = jointType;
                }
                else
                {// different angle
                    wallCapStyle = JointStyle.None;
                } 
                
                prevWallCapInfo = GenerateWallCapVertices(m_srcMesh, meshEdges, m_srcMesh.vertices, wallGenerationInfo, wallCapStyle, capAngle, meshData, false);
            }

            // End points are still in world space here; ExtrudeMesh converts them.
            WallVertexInfo currentWallGenerationInfo = ExtrudeMesh(m_srcMesh, p0, p1, meshData, 2, (invert ? startAngle : 90), endAngle);

            if (i > 1)
            {
                // Joint triangles join the previous wall's last ring to this wall's first, so both
                // walls must exist.
                GenerateEdgesCap(wallGenerationInfo, currentWallGenerationInfo, prevWallCapInfo, meshData);
            }

            p0 = p1;
            wallGenerationInfo = currentWallGenerationInfo;
        }
        Mesh mesh = new Mesh();
        mesh.vertices = meshData.vertices.ToArray();
        mesh.triangles = meshData.triangles.ToArray();
        mesh.RecalculateBounds();
        GetComponent<MeshFilter>().mesh = mesh;
    }
    #endregion
}
