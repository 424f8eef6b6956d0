/*
 * Keeps the bookkeeping for path extrusion: where each wall's rings and each joint's vertices sit
 * in a shared vertex list, and which wall segments are left out of the triangles. A WallVertexInfo
 * splits a wall into WallSegmentVertexInfo spans between consecutive rings and writes their
 * triangles into MeshData, while a WallCapVertexInfo marks a joint. MeshData collects vertices,
 * UVs, triangles, the profile edge layout and the ordered list of generated parts. Segment
 * discarding is tentative: MeshData lets one wall at a time hold unapplied changes, each wall
 * keeps a snapshot to roll back to, and ApplyDiscardedSegments commits them.
 */
using System.Collections.Generic;
using ExtensionMethods;
using UnityEngine;

/// <summary>
/// This classes contains all the core functionality to generate 3d mesh with different vertices along a path, to be triangulated.
/// The vertices are generated considering a source mesh. This mesh it's copied wall by wall transformed into the desired position and directions.
/// Considering angles between walls, different joint styles are generated filling the underlying space.
/// 
/// CLASS EXTENSION: Extruder
/// ....Extruder.Meshes: Has data structures and methods for early expansion of sourceMesh, and creation of walls and joints. It provides intermediate MeshData with all vertices created and sequential edges generation to be filled by the next extension.
/// ....Extruder.Triangles: Has methods to fill triangles from vertices and edges defined in extension Meshes. Final mesh is generated here
/// </summary>
public partial class ExtrudeOnClick
{
	/// <summary>
	/// Position and number of segments
	/// </summary>
	public struct PathPoint
    {
        public Vector3 point;
        /// <summary>
        /// Segment count of the wall that ends at this point; the closing wall of a closed path
        /// uses the first point's count.
        /// </summary>
        public int segmentsCount;

        public PathPoint(Vector3 point, int segmentsCount)
        {
            this.point = point;
            this.segmentsCount = segmentsCount;
        }
    }

    /// <summary>
    /// Edge marks a wall, Joint a cap, and Segment is reported by WallSegmentVertexInfo.
    /// </summary>
    public enum GeneratedPartType { Edge, Segment, Joint };

    /// <summary>
    /// Corner adds a ring of its own at the joint, Simple bridges the two walls' rings directly,
    /// None leaves the gap open.
    /// </summary>
    public enum JointStyle { None, Simple, Corner };

    /// <summary>
    /// IGeneratedPart: wall or joint
    /// </summary>
    public interface IGeneratedPart
    {
        GeneratedPartType partType { get; }
    }

    /// <summary>
    /// One span between two consecutive rings; vertexCount counts both rings, so the end ring
    /// begins half of it past baseVertexIndex.
    /// </summary>
    public struct WallSegmentVertexInfo : IGeneratedPart
    {
        public int baseVertexIndex;
        public int vertexCount;
        public Vector3 segmentStart;
        public Vector3 segmentEnd;

        public int IndexOfStartVertex(int index)
        {
            return (baseVertexIndex + index);
        }

        /// <summary>
        /// baseVertexIndex 10 and vertexCount 8 map index 2 to 12 on the start ring and 16 on the
        /// end ring.
        /// </summary>
        public int IndexOfEndVertex(int index)
        {
            return (IndexOfStartVertex(index) + vertexCount / 2);
        }

        /// <summary>
        /// 0 -> Edge
        /// 1 -> Segment
        /// 2 -> Joint
        /// </summary>
        public GeneratedPartType partType { get { return GeneratedPartType.Segment; } }
    }

    /// <summary>
    /// Keeps track of vertices generted, to speed up the generation of triangles
    /// </summary>
    public class WallVertexInfo: IGeneratedPart
    {
        public int baseVertexIndex; //< segment[0] start position on set of vertices
        public int vertexCount; //< last segment end position outside vertex
        public Vector3 wallStart;
        public Vector3 wallEnd;
        public float wallAngle;

        /// <summary>
        /// Fixed size; AddSegment fills slots in order, and adding more than the constructor's
        /// count throws.
        /// </summary>
        public WallSegmentVertexInfo[] segments;
        /// <summary>
        /// Wall-local segment indices left out of the triangles.
        /// </summary>
        public List<int> discardedSegments;
        /// <summary>
        /// Snapshot taken before the latest tentative change; null when nothing is pending.
        /// </summary>
        List<int> m_savedDiscardedSegments;

        /// <summary>
        /// Segments added so far; IndexOfEndVertex reads the last one added.
        /// </summary>
        int m_segmentsCount;

        public WallVertexInfo(int segmentsCount)
        {
            // Counts below 1 are raised to 1.
            if (segmentsCount < 1)
            {
                segmentsCount = 1;
            }
            m_segmentsCount = 0;
            segments = new WallSegmentVertexInfo[segmentsCount];

            discardedSegments = new List<int>();
        }

        public int IndexOfStartVertex(int index)
        {
            return segments[0].IndexOfStartVertex(index);
        }

        /// <summary>
        /// Needs at least one AddSegment first.
        /// </summary>
        public int IndexOfEndVertex(int index)
        {
            return segments[m_segmentsCount-1].IndexOfEndVertex(index);
        }

        internal void AddSegment(WallSegmentVertexInfo wallSegmentVertexInfo)
        {
            segments[m_segmentsCount++] = wallSegmentVertexInfo;
        }

        /// <summary>
        /// Uses meshData.edges when set; otherwise treats each ring as a closed loop in vertex
        /// order and fills a quad strip between a segment's rings. A segment is skipped when
        /// MeshData's global list holds the running currentSegmentIndex or this wall's list holds
        /// its local index. The counter advances for every segment, skipped or not, and once more
        /// per wall: a 3-segment wall starting at 0 uses 0 to 2, and the next wall starts at 4.
        /// </summary>
        internal void GenerateTriangles(MeshData meshData)
        {
            if(meshData.edges != null)
            {
                GenerateTriangles(meshData, meshData.edges);
                return;
            }
            for (int i = 0; i < segments.Length; i++)
            {
                int startIndex = 0;
                int endIndex = 0;
                if (!(meshData.ShouldDiscardSegmentWithIndex(meshData.currentSegmentIndex) || discardedSegments.Contains(i)))
                {
                    int halfVertexCount = segments[i].vertexCount / 2;
                    for (int j = 1; j <= halfVertexCount; j++)
                    {
                        // The last quad wraps to vertex 0: with 4 vertices per ring the pairs are
                        // (0,1), (1,2), (2,3), (3,0).
                        endIndex = ((j == halfVertexCount) ? 0 : j);
                        meshData.triangles.Add(segments[i].IndexOfStartVertex(endIndex));
                        meshData.triangles.Add(segments[i].IndexOfStartVertex(startIndex));
                        meshData.triangles.Add(segments[i].IndexOfEndVertex(startIndex));
                        meshData.triangles.Add(segments[i].IndexOfStartVertex(endIndex));
                        meshData.triangles.Add(segments[i].IndexOfEndVertex(startIndex));
                        meshData.triangles.Add(segments[i].IndexOfEndVertex(endIndex));
                        startIndex = endIndex;
                    }
                }
                meshData.currentSegmentIndex++;
            }
            meshData.currentSegmentIndex++;
        }

        /// <summary>
        /// Two triangles per profile edge, joining it on the start ring to the same edge on the end
        /// ring, with the ring-relative indices ExtrudeMeshEdges recorded.
        /// </summary>
        internal void GenerateTriangles(MeshData meshData, List<MeshExtrusion.Edge> edges)
        {
            for (int i = 0; i < segments.Length; i++)
            {
                if (!(meshData.ShouldDiscardSegmentWithIndex(meshData.currentSegmentIndex) || discardedSegments.Contains(i)))
                {
                    var segment = segments[i];
                    for (int j = 0; j < edges.Count; j++)
                    {
                        var edge = edges[j];
                        meshData.triangles.Add(segment.IndexOfStartVertex(edge.vertexIndex[1]));
                        meshData.triangles.Add(segment.IndexOfStartVertex(edge.vertexIndex[0]));
                        meshData.triangles.Add(segment.IndexOfEndVertex(edge.vertexIndex[0]));
                        meshData.triangles.Add(segment.IndexOfStartVertex(edge.vertexIndex[1]));
                        meshData.triangles.Add(segment.IndexOfEndVertex(edge.vertexIndex[0]));
                        meshData.triangles.Add(segment.IndexOfEndVertex(edge.vertexIndex[1]));
                    }
                }
                meshData.currentSegmentIndex++;
            }
            meshData.currentSegmentIndex++;
        }

        /// <summary>
        /// Draws each segment's start ring in world space for 5 seconds, green for the first and
        /// yellow for the rest, plus the last segment's end ring in red; needs meshData.edges.
        /// </summary>
        internal void drawDebugInfo(MeshData meshData, Transform transform)
        {
            Color beginColour;
            Color endColor = Color.red;
            bool drawBeginFaces = true;
            bool drawEndFaces = true;
            for (int k = 0; k < segments.Length; k++)
            {
                bool lastSegment = (k == (segments.Length - 1));

                if (k == 0) { beginColour = Color.green; } else { beginColour = Color.yellow; }
                for (int i = 0; i < meshData.edges.Count; i++)
                {
                    var edge = meshData.edges[i];
                    Vector3 p0 = meshData.vertices[segments[k].IndexOfStartVertex(edge.vertexIndex[0])];
                    Vector3 p1 = meshData.vertices[segments[k].IndexOfStartVertex(edge.vertexIndex[1])];

                    p0 = transform.TransformPoint(p0);
                    p1 = transform.TransformPoint(p1);
                    if ((k > 0 && drawBeginFaces)
                        || (k == 0 && drawEndFaces))
                    {
                        Debug.DrawLine(p0, p1, beginColour, 5);
                    }
                    if (lastSegment && drawEndFaces)
                    {
                        p0 = meshData.vertices[segments[k].IndexOfEndVertex(edge.vertexIndex[0])];
                        p1 = meshData.vertices[segments[k].IndexOfEndVertex(edge.vertexIndex[1])];

                        p0 = transform.TransformPoint(p0);
                        p1 = transform.TransformPoint(p1);
                        Debug.DrawLine(p0, p1, endColor, 5);
                    }
                }
            }
        }

        public GeneratedPartType partType { get { return GeneratedPartType.Edge; } }

        void SaveDiscardedSegments()
        {
            // A copy, so later additions do not reach the snapshot.
            m_savedDiscardedSegments = new List<int>(discardedSegments);
        }

        /// <summary>
        /// Restores and clears the snapshot when one is pending; returns whether it did.
        /// </summary>
        bool ResetDiscardedSegments()
        {
            if(m_savedDiscardedSegments != null)
            {
                discardedSegments = m_savedDiscardedSegments;
                m_savedDiscardedSegments = null;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Each add first rolls back any pending change, then snapshots and adds, so only the
        /// latest change stays tentative: AddDiscardedSegment(2) then AddDiscardedSegment(5), with
        /// no apply between, leaves only 5 discarded.
        /// </summary>
        public void AddDiscardedSegment(int index)
        {
            ResetDiscardedSegments();
            SaveDiscardedSegments();
            discardedSegments.Add(index);
        }

        public void AddDiscardedSegments(List<int> discardedSegments)
        {
            ResetDiscardedSegments();
            SaveDiscardedSegments();
            this.discardedSegments.AddRange(discardedSegments);
        }

        /// <summary>
        /// Adds the range's indices clamped to 0..segments.Length, skipping ones already present,
        /// and returns how many were added: start -1 and length 3 on a 4-segment wall adds 0 and 1.
        /// </summary>
        public int AddDiscardedSegmentsRange(SegmentsRange segmentsRange)
        {
            ResetDiscardedSegments();
            SaveDiscardedSegments();
            int segmentsAdded = 0;
            int endIndex = segmentsRange.endSegmentIndex;
            if (endIndex > segments.Length)
            {
                endIndex = segments.Length;
            }
            for (int i = segmentsRange.clampedStartIndex; i < endIndex; i++)
            {
                if (!discardedSegments.Contains(i))
                {
                    discardedSegments.Add(i);
                    segmentsAdded++;
                }
            }
            return segmentsAdded;
        }

        /// <summary>
        /// Removes discarded indices inside the clamped range and returns the count; walking
        /// backwards keeps RemoveAt from shifting unvisited entries. The snapshot is not touched.
        /// </summary>
        public int PutbackSegmentsWithRange(SegmentsRange segmentsRange)
        {
            int endIndex = segmentsRange.endSegmentIndex;
            if (endIndex > segments.Length)
            {
                endIndex = segments.Length;
            }
            int segmentsRemoved = 0;
            for (int i = discardedSegments.Count - 1; i >= 0; i--)
            {
                int segmentToRestore = discardedSegments[i];
                if (segmentToRestore >= segmentsRange.clampedStartIndex
                    && segmentToRestore < endIndex)
                {
                    discardedSegments.RemoveAt(i);
                    segmentsRemoved++;
                }
            }

            return segmentsRemoved;
        }

        /// <summary>
        /// Commits the pending change by dropping the snapshot.
        /// </summary>
        public void ApplyDiscardedSegments()
        {
            m_savedDiscardedSegments = null;
        }

        public bool DiscardLastSegmentsChanges()
        {
            return ResetDiscardedSegments();
        }
    }

    public class WallCapVertexInfo: IGeneratedPart
    {
        public int baseVertexIndex; //< sorted set vertex for the walls cap edges
        public int vertexCount; //< amount of vertices used by the edge
        public JointStyle capStyle;
        public float capAngle;
        /// <summary>
        /// False until a caller sets it; joint triangles are only emitted when true.
        /// </summary>
        public bool valid;

        /// <summary>
        /// Takes a ring-relative index, as stored in meshData.edges.
        /// </summary>
        public int IndexOfVertex(int index)
        {
            return (baseVertexIndex + index);
        }

        /// <summary>
        /// 0 -> Edge
        /// 1 -> Segment
        /// 2 -> Joint
        /// </summary>
        public GeneratedPartType partType { get { return GeneratedPartType.Joint; } }
    }

    /// <summary>
    /// Shared output of one extrusion: vertices and UVs grow as parts are built, while triangles
    /// can be cleared and rebuilt from generatedParts. It also routes discard requests to the wall
    /// parts.
    /// </summary>
    public class MeshData
    {
        /// <summary>>
        /// Vertices collection
        /// </summary>
        public List<Vector3> vertices;
        /// <summary>
        /// Triangles list. This list will contain the fill triangle of the final mesh
        /// </summary>
        public List<int> triangles;
        /// <summary>
        /// UVs collection
        /// </summary>
        public List<Vector2> uvs;
        /// <summary>
        /// Edges to be filling to generate triangles. If not set, the edges will be calculated 
        /// applying the Manifold Edge Algorithm every time a new wall (segment) is created.
        /// </summary>
        public List<MeshExtrusion.Edge> edges;
        /// <summary>
        /// Final shape width. This will be the width used for collapsing lines to generate the miter style joints
        /// </summary>
        public float shapeWidth;

        /// <summary>
        /// Generated parts consist of an array of any walls and joints generated from the modified path.
        /// Each part holds the informaiton about the vertices created for it.
        /// This lets the clients hold the structure to be able to re-generate the triangles when one cut segment is modified
        /// or one new segment is added. If the whole part is updated then on can just be re-generated.
        /// </summary>
        public List<IGeneratedPart> generatedParts { get { return m_generatedParts; } }

        /// <summary>
        /// Created once in the constructor; the extruders overwrite its arrays rather than making a
        /// new Mesh.
        /// </summary>
        public Mesh generatedMesh { get { return m_generatedMesh; } }

        /// <summary>
        /// Global segment counter advanced by WallVertexInfo.GenerateTriangles and checked against
        /// m_discardedSegments; reset before triangles are rebuilt.
        /// </summary>
        public int currentSegmentIndex = 0;

        /// <summary>
        /// Global segment indices to skip.
        /// </summary>
        List<int> m_discardedSegments;

        /// <summary>
        /// The wall holding tentative discard changes, if any.
        /// </summary>
        IGeneratedPart m_lastModifiedPart;
        private List<IGeneratedPart> m_generatedParts;
        private Mesh m_generatedMesh;

        public MeshData(List<int> discardedSegments)
        {
            vertices =          new List<Vector3>();
            triangles =         new List<int>();
            uvs =               new List<Vector2>();
            // A null list means nothing is discarded; otherwise the list is copied.
            if(discardedSegments == null)
            {
                m_discardedSegments = new List<int>();
            } else
            {
                m_discardedSegments =   new List<int>(discardedSegments);
            }
            currentSegmentIndex = 0;
            m_generatedParts = new List<IGeneratedPart>();
            m_generatedMesh = new Mesh();
        }

        public bool ShouldDiscardSegmentWithIndex(int segmentIndex)
        {
            return m_discardedSegments.Contains(segmentIndex);
        }

        public void ClearTriangles()
        {
            triangles.Clear();
        }

        /// <summary>
        /// Finds the first wall whose start-end line contains the point, tested in 2D through ToV2
        /// with tolerance 0.001, then the segment at that spot. progress is the fraction of the
        /// wall still ahead of the point, measured on X, or on Z when the wall has no X extent. A
        /// discarded segment is passed over unless ignoreDiscardedSegments is set; (-1, -1, -1)
        /// means none was found. A red 5-unit vertical line marks the point.
        /// </summary>
        public SegmentIndex SegmentIndexUnderPoint(Vector3 snappedPoint, bool ignoreDiscardedSegments)
        {
            Debug.DrawLine(snappedPoint, snappedPoint + Vector3.up * 5, Color.red, 5);
            int edgeIndex = 0;
            for (int i = 0; i < m_generatedParts.Count; i++)
            {
                var part = m_generatedParts[i];
                if (part.partType == GeneratedPartType.Edge)
                {
                    // Counts walls only, so the returned edgeIndex ignores joints.
                    edgeIndex++;
                    WallVertexInfo wallInfo = part as WallVertexInfo;
                    if (Geometry.Utils.IsPointOnLineSegment(wallInfo.wallStart.ToV2(), wallInfo.wallEnd.ToV2(), snappedPoint.ToV2(), 0.001))
                    {
                        var distVector = wallInfo.wallEnd - wallInfo.wallStart;
                        var pointVector = wallInfo.wallEnd - snappedPoint;
                        float progress;
                        if (distVector.x == 0 && distVector.z != 0)
                        {
                            progress = (pointVector.z / distVector.z);
                        }
                        else
                        {
                            progress = (pointVector.x / distVector.x);
                        }
                        float progressPerSegment = 1 / (1f * wallInfo.segments.Length);
                        // Example: with 4 slices and a point 30% of the way from wallStart,
                        // progress is 0.7 and the index is FloorToInt(0.3 / 0.25) = 1.
                        int segmentIndex = Mathf.Clamp(Mathf.FloorToInt((1 - progress) / progressPerSegment), 0, wallInfo.segments.Length - 1);
                        if (ignoreDiscardedSegments || !wallInfo.discardedSegments.Contains(segmentIndex))
                        {
                            return new SegmentIndex(segmentIndex, i, edgeIndex - 1);
                        }
                    }
                }
            }
            return new SegmentIndex(-1, -1, -1);
        }

        /// <summary>
        /// A length-1 range; false also when the index names no wall.
        /// </summary>
        public bool DiscardSegmentWithIndex(SegmentIndex segmentIndex)
        {
            SegmentsRange segmentRange = new SegmentsRange(segmentIndex, 1);
            return (DiscardSegmentsWithRange(segmentRange) > 0);
        }

        public bool DiscardSegmentUnderPoint(Vector3 snappedPoint)
        {
            var pointSegment = SegmentIndexUnderPoint(snappedPoint, false);
            return DiscardSegmentWithIndex(pointSegment);
        }

        public WallVertexInfo EdgeForRange(SegmentsRange segmentsRange)
        {
            if (segmentsRange.partIndex < 0 || segmentsRange.partIndex >= m_generatedParts.Count)
            {
                return null;
            }
            var part = m_generatedParts[segmentsRange.partIndex];
            if (part.partType != GeneratedPartType.Edge)
            {
                return null;
            }
            return part as WallVertexInfo;
        }

        public int DiscardSegmentsWithRange(SegmentsRange segmentsRange)
        {
            WallVertexInfo wallInfo = EdgeForRange(segmentsRange);
            if (wallInfo == null)
            {
                return 0;
            }
            // A different wall's pending change is rolled back first, so at most one wall holds
            // unapplied discards.
            if(m_lastModifiedPart != wallInfo)
            {
                if (m_lastModifiedPart != null)
                {
                    DiscardLastSegmentsChanges();
                }
            }
            m_lastModifiedPart = wallInfo;
            return wallInfo.AddDiscardedSegmentsRange(segmentsRange);
        }

        public int DiscardAndApplySegmentsWithRange(SegmentsRange segmentsRange)
        {
            int removedSegments = DiscardSegmentsWithRange(segmentsRange);
            ApplyDiscardedSegments();
            return removedSegments;
        }

        public int PutbackSegmentsWithRange(SegmentsRange segmentsRange)
        {
            WallVertexInfo wallInfo = EdgeForRange(segmentsRange);
            if (wallInfo == null)
            {
                return 0;
            }
            return wallInfo.PutbackSegmentsWithRange(segmentsRange);
        }

        /// <summary>
        /// True only for a wall part whose segment count is at most the range's end index.
        /// </summary>
        public bool CanDiscardSegment(SegmentsRange segmentsRange)
        {
            if (segmentsRange.partIndex >= m_generatedParts.Count)
            {
                return false;
            }
            var part = m_generatedParts[segmentsRange.partIndex];
            if (part.partType != GeneratedPartType.Edge)
            {
                return false;
            }
            WallVertexInfo wallInfo = part as WallVertexInfo;
            return segmentsRange.endSegmentIndex >= wallInfo.segments.Length;
        }

        /// <summary>
        /// Rolls back the tentative wall and forgets it either way; returns whether a snapshot was
        /// restored.
        /// </summary>
        public bool DiscardLastSegmentsChanges()
        {
            if(m_lastModifiedPart == null)
            {
                return false;
            }
            bool restored = false;
            if (m_lastModifiedPart.partType == GeneratedPartType.Edge)
            {
                restored = (m_lastModifiedPart as WallVertexInfo).DiscardLastSegmentsChanges();
            }
            m_lastModifiedPart = null;
            return restored;
        }

        public void ApplyDiscardedSegments()
        {
            if (m_lastModifiedPart == null)
            {
                return;
            }
            if (m_lastModifiedPart.partType == GeneratedPartType.Edge)
            {
                (m_lastModifiedPart as WallVertexInfo).ApplyDiscardedSegments();
            }
            m_lastModifiedPart = null;
        }

        /// <summary>
        /// Returns the wall's own list, so edits to it change what is discarded; null for joints.
        /// </summary>
        public List<int> DiscardedSegmentsOfPart(int partIndex)
        {
            var part = m_generatedParts[partIndex]; 
            if (part.partType == GeneratedPartType.Edge)
            {
                return (part as WallVertexInfo).discardedSegments;
            }
            return null;
        }
    }

    /// <summary>
    /// Locates a segment by its index within a wall, the part index in generatedParts and the
    /// wall's position among walls; any negative field makes it invalid.
    /// </summary>
    public struct SegmentIndex
    {
        public int segmentIndex;
        public int partIndex;
        public int edgeIndex;

        public SegmentIndex(int segmentIndex, int partIndex, int edgeIndex)
        {
            this.segmentIndex = segmentIndex;
            this.partIndex = partIndex;
            this.edgeIndex = edgeIndex;
        }

        public bool isInvalid
        {
            get { return partIndex < 0 || segmentIndex < 0 || edgeIndex < 0; }
        }
    }

    /// <summary>
    /// Span of segments on one wall whose start may be negative; endSegmentIndex is exclusive and
    /// the clamped accessors cut the start at 0. Start -2 with length 3 gives end 1, clamped start
    /// 0 and clampedLength 1, while Length stays 3.
    /// </summary>
    public struct SegmentsRange
    {
        private int m_startIndex;
        private SegmentIndex m_firstSegment;
        private int m_length;

        public SegmentsRange(SegmentIndex firstSegment, int length)
        {
            m_firstSegment = firstSegment;
            m_startIndex = firstSegment.segmentIndex;
            m_length = length;
        }
        public int endSegmentIndex { get { return m_startIndex + m_length; } }

        /// <summary>
        /// Shifts both ends, since the end is derived from the start.
        /// </summary>
        public void MoveRange(int distance)
        {
            m_startIndex += distance;
        }

        public int startIndex { get { return m_startIndex; } }
        public int clampedStartIndex { get { if(m_startIndex < 0) { return 0; } return m_startIndex; } }
        public int partIndex { get { return m_firstSegment.partIndex; } set { m_firstSegment.partIndex = value; } }

        public int clampedLength
        {
            get { return endSegmentIndex - clampedStartIndex; }
        }

        public int Length
        {
            get { return endSegmentIndex - startIndex; }
        }

        public int edgeIndex { get { return m_firstSegment.edgeIndex; } set { m_firstSegment.edgeIndex= value; } }
     }
}
