/*
 * Extrudes a 2D cross-section, taken from a mesh outline or a polygon, along a path of points to
 * build a Unity mesh of straight walls joined at the corners by caps. ExtrudeShapeAlongPath walks
 * the path one edge at a time. ExtrudeMeshEdges lays rings of rotated shape vertices along each
 * edge, split into segments, and appends vertices and triangles to a shared MeshData.
 * CreateCapBetween and GenerateEdgesCap add the joint geometry between consecutive walls. MeshData
 * keeps each wall and cap as an IGeneratedPart in creation order, so segments can later be found
 * under a point, discarded or put back, and GenerateMeshForMeshData rebuilds only the triangles
 * from the stored vertices. Discard edits are staged on one wall at a time and are then either
 * applied or rolled back.
 */
using System;
using System.Collections.Generic;
using Geometry;
using UnityEngine;

/// <summary>
/// Instance fields such as segments and debugDrawTransform feed the extrusion methods; the static
/// helpers that build paths and edge chains do not read them.
/// </summary>
public class Extruder
{
	public bool		invertFaces = false;

	[SerializeField]
	private Mesh					m_srcMesh;
	[SerializeField]
	private List<GameObject>		points;

	/// <summary>
	/// Returns the heading of start→end in the XZ plane, in degrees in (-180, 180]. The sign is
	/// negated so that Quaternion.Euler(0, angle, 0) turns +X onto the segment direction. Example:
	/// (0,0,0)→(0,0,1) gives atan2(1,0) = 90, so the method returns -90. Callers add 360 when the
	/// result is negative to get [0, 360).
	/// </summary>
	private float	angleOfSegment(Vector3 start, Vector3 end)
	{
		Vector3 n = end - start;
		return -Mathf.Atan2(n.z, n.x)*Mathf.Rad2Deg;
	}

	/// <summary>
	/// ExtrudeMesh converts its endpoints into this transform's local space, so it must be set
	/// before ExtrudeMesh runs. ExtrudeMeshEdges only uses it for debug lines, and only when it is
	/// non-null.
	/// </summary>
	public Transform				debugDrawTransform;

	/// <summary>
	/// Multiplied by the shape edge count to fill WallVertexInfo.vertexCount. The number of
	/// segments actually placed on a wall comes from the segmentsCount argument.
	/// </summary>
	public int			segments = 1;
	public float		extrusionLength = 1.0f;

	public bool			autoCalculateOrientation = true;

	/// <summary>
	/// None adds no cap triangles. Simple bridges one wall's end ring straight to the next wall's
	/// start ring. Corner adds an extra ring at the joint and bridges through it. Round has no case
	/// in either cap switch, so it produces no cap geometry.
	/// </summary>
	public enum JointStyle
	{
		None,
		Simple,
		Corner,
		Round
	}

	/// <summary>
	/// A path vertex plus the number of segments for the wall that ends at it. For closed paths,
	/// path[0] carries the count for the closing wall from the last point back to the first.
	/// </summary>
	public struct PathPoint
	{
		public PathPoint(Vector3 point, int segmentsCount)
		{
			this.point			= point;
			this.segmentsCount	= segmentsCount;
		}
		public Vector3		point;
		public int			segmentsCount;
	}

	/// <summary>
	/// Vertex span of one wall segment: its start ring begins at baseVertexIndex and its end ring
	/// begins vertexCount/2 later. Consecutive segments start one ring apart, so a segment's end
	/// ring is the next segment's start ring.
	/// </summary>
	public struct WallSegmentVertexInfo : IGeneratedPart
	{
		public int			baseVertexIndex;
		public int			vertexCount;
		public Vector3		segmentStart;
		public Vector3		segmentEnd;
		public int			IndexOfStartVertex( int index ) { return baseVertexIndex + index; }
		/// <summary>
		/// Example: with baseVertexIndex 100 and vertexCount 8, ring offset 2 maps to start vertex
		/// 102 and end vertex 106.
		/// </summary>
		public int			IndexOfEndVertex( int index ) { return IndexOfStartVertex( index ) + vertexCount/2; }
		public GeneratedPartType	partType { get { return GeneratedPartType.Segment; } }
	}

	/// <summary>
	/// One straight wall between two path points. It holds its segments in order, a list of local
	/// segment indices left out of triangulation, and a single-step undo snapshot of that list.
	/// </summary>
	public class WallVertexInfo : IGeneratedPart
	{
		public int						baseVertexIndex;
		public int						vertexCount;
		public Vector3					wallStart;
		public Vector3					wallEnd;
		public float					wallAngle;
		public WallSegmentVertexInfo[]	segments;
		/// <summary>
		/// Local indices from 0 to segments.Length-1. Both GenerateTriangles overloads skip these
		/// segments.
		/// </summary>
		public List<int>				discardedSegments;
		/// <summary>
		/// Copy of discardedSegments taken before the latest edit. When it is non-null, an edit is
		/// pending and can still be rolled back.
		/// </summary>
		private List<int>				m_savedDiscardedSegments;

		/// <summary>
		/// Number of segments filled so far by AddSegment. IndexOfEndVertex reads the last filled
		/// one.
		/// </summary>
		private int						m_segmentsCount;

		public WallVertexInfo( int segmentsCount )
		{
			// At least one slot is kept so segments[0] exists. Calling AddSegment more times than
			// there are slots throws IndexOutOfRangeException.
			if( segmentsCount < 1) { segmentsCount = 1;  }
			m_segmentsCount = 0;
			this.segments = new WallSegmentVertexInfo[ segmentsCount ];
			discardedSegments = new List<int>();
		}

		/// <summary>
		/// The wall's start ring is the first segment's start ring. Caps use it to attach the
		/// previous wall.
		/// </summary>
		public int		IndexOfStartVertex( int index )
		{
			return segments[0].IndexOfStartVertex( index );
		}
		/// <summary>
		/// The wall's end ring is the end ring of the last segment added. At least one AddSegment
		/// call must come first, or the index becomes -1.
		/// </summary>
		public int		IndexOfEndVertex( int index )
		{
			return segments[ m_segmentsCount - 1 ].IndexOfEndVertex( index );
		}

		internal void AddSegment(WallSegmentVertexInfo wallSegmentVertexInfo)
		{
			segments[ m_segmentsCount++ ] = wallSegmentVertexInfo;
		}

		/// <summary>
		/// Segments are numbered by one running counter, meshData.currentSegmentIndex, which goes
		/// up once per segment and once more per wall. Example: two walls of 3 segments each are
		/// numbered 0–2 and 4–6. MeshData's discard list is matched against these numbers, while
		/// discardedSegments is matched against local indices. Without edges, each ring is treated
		/// as a closed loop in emission order.
		/// </summary>
		internal void GenerateTriangles(MeshData meshData)
		{
			if( meshData.edges != null )
			{
				GenerateTriangles( meshData, meshData.edges );
			}
			else
			{
				for( int s = 0; s < segments.Length; s++ )
				{
					int prevIndex = 0;
					int curIndex = 0;
					if( !meshData.ShouldDiscardSegmentWithIndex( meshData.currentSegmentIndex ) 
						&& !discardedSegments.Contains(s) )
					{
						int count = segments[ s ].vertexCount/2;
						// The index wraps to 0 on the last pass so that the loop closes. For count
						// 4 the pairs are (0,1), (1,2), (2,3) and (3,0). Each pair emits two
						// triangles: (cur start, prev start, prev end) and (cur start, prev end,
						// cur end).
						for( int i = 1; i <= count; i++ )
						{
							curIndex = ( i == count ) ? 0 : i;
							meshData.triangles.Add(
								segments[ s ].IndexOfStartVertex(
									curIndex ) );
							meshData.triangles.Add(
								segments[ s ].IndexOfStartVertex(
									prevIndex ) );
							meshData.triangles.Add(
								segments[ s ].IndexOfEndVertex(
									prevIndex ) );
							meshData.triangles.Add(
								segments[ s ].IndexOfStartVertex(
									curIndex ) );
							meshData.triangles.Add(
								segments[ s ].IndexOfEndVertex(
									prevIndex ) );
							meshData.triangles.Add(
								segments[ s ].IndexOfEndVertex(
									curIndex ) );
							prevIndex = curIndex;
						}
					}
					// The counter goes up even for skipped segments, so the global numbering does
					// not change when a segment is discarded.
					meshData.currentSegmentIndex++;
				}
				// The extra step per wall leaves a gap in the numbering between walls.
				meshData.currentSegmentIndex++;
			}
		}

		/// <summary>
		/// Each shape edge becomes a quad between a segment's start and end rings. Edge vertex
		/// indices are offsets within one ring, as recorded by ExtrudeMeshEdges. The counter
		/// advances exactly as in the loop-based overload.
		/// </summary>
		internal void GenerateTriangles(MeshData meshData, List<MeshExtrusion.Edge> edges)
		{
			for( int s = 0; s < segments.Length; s++ )
			{
				if( !meshData.ShouldDiscardSegmentWithIndex( meshData.currentSegmentIndex ) 
					&& !discardedSegments.Contains( s ) )
				{
					for( int i = 0; i < edges.Count; i++)
					{
						MeshExtrusion.Edge edge = edges[i];
						meshData.triangles.Add( segments[s].IndexOfStartVertex(
								edge.vertexIndex[1] ) );
						meshData.triangles.Add( segments [ s ].IndexOfStartVertex(
								edge.vertexIndex[0] ) );
						meshData.triangles.Add( segments[ s ].IndexOfEndVertex(
								edge.vertexIndex[0] ) );
						meshData.triangles.Add( segments [ s ].IndexOfStartVertex(
								edge.vertexIndex[1] ) );
						meshData.triangles.Add( segments[ s ].IndexOfEndVertex(
								edge.vertexIndex[0] ) );
						meshData.triangles.Add( segments[ s ].IndexOfEndVertex(
								edge.vertexIndex[1] ) );
					}
				}
				meshData.currentSegmentIndex++;
			}
			meshData.currentSegmentIndex++;
		}

		/// <summary>
		/// Draws each segment's start ring (green for the first segment, yellow for the others) and
		/// the last segment's end ring in red. Each line lasts 5 seconds and is mapped to world
		/// space through transform. meshData.edges must be non-null.
		/// </summary>
		internal void	drawDebugInfo(MeshData meshData, Transform transform)
		{
			Color startColor;
			Color endColor = Color.red;
			bool drawIntermediateEdges = true;
			bool drawEndSegment = true;
			for( int s = 0; s < segments.Length; s++ )
			{
				bool isLastSegment = (s == segments.Length -1);
				if( s == 0 )
				{
					startColor = Color.green;
				}
				else
				{
					startColor = Color.yellow;
				}

				for( int i = 0; i < meshData.edges.Count; i++ )
				{
					MeshExtrusion.Edge edge = meshData.edges[i];
					Vector3 p1 = meshData.vertices[ segments[ s ].IndexOfStartVertex( edge.vertexIndex[0] ) ];
					Vector3 p2 = meshData.vertices[ segments[ s ].IndexOfStartVertex( edge.vertexIndex[1] ) ];
					p1 = transform.TransformPoint( p1 );
					p2 = transform.TransformPoint( p2 );
					if( ( s > 0 && drawIntermediateEdges) || ( ( s == 0 ) && drawEndSegment ) )
					{
						Debug.DrawLine(p1,p2, startColor, 5);
					}
					if( isLastSegment && drawEndSegment )
					{
						p1 = meshData.vertices[ segments[ s ].IndexOfEndVertex( edge.vertexIndex[0] ) ];
						p2 = meshData.vertices[ segments[ s ].IndexOfEndVertex( edge.vertexIndex[1] ) ];
						p1 = transform.TransformPoint( p1 );
						p2 = transform.TransformPoint( p2 );
						Debug.DrawLine(p1,p2, endColor, 5);
					}
				}
			}
		}

		public GeneratedPartType	partType { get { return GeneratedPartType.Edge; } }

		/// <summary>
		/// Snapshots the current list so that ResetDiscardedSegments can restore it.
		/// </summary>
		private void	SaveDiscardedSegments()
		{
			m_savedDiscardedSegments = new List<int>( discardedSegments );
		}

		/// <summary>
		/// Restores the snapshot and clears it. Returns whether a pending edit existed.
		/// </summary>
		private bool	ResetDiscardedSegments()
		{
			if( m_savedDiscardedSegments != null )
			{
				this.discardedSegments = m_savedDiscardedSegments;
				m_savedDiscardedSegments = null;
				return true;
			}
			return false;
		}

		/// <summary>
		/// Any pending edit is rolled back before a new snapshot is taken, so only the latest edit
		/// is pending. Example: with [2] committed, Add(3) gives [2,3] with [2] saved; a later
		/// Add(5) restores [2] and then gives [2,5]. Duplicates are not checked.
		/// </summary>
		public void		AddDiscardedSegment(int index)
		{
			ResetDiscardedSegments();
			SaveDiscardedSegments();
			discardedSegments.Add( index );
		}
		/// <summary>
		/// Same rollback-then-snapshot order as AddDiscardedSegment. The range is appended without
		/// removing duplicates.
		/// </summary>
		public void		AddDiscardedSegments(List<int> discardedSegments)
		{
			ResetDiscardedSegments();
			SaveDiscardedSegments();
			this.discardedSegments.AddRange( discardedSegments );
		}
		/// <summary>
		/// Adds each index in [clampedStartIndex, min(endSegmentIndex, segments.Length)) that is
		/// not already listed, and returns how many were new. Example: 4 segments, start -1, length
		/// 3 → end 2, so 0 and 1 are added.
		/// </summary>
		public int		AddDiscardedSegmentsRange(SegmentsRange segmentsRange)
		{
			ResetDiscardedSegments();
			SaveDiscardedSegments();
			int			segmentsDiscarded = 0;

			int		maxIndex = segmentsRange.endSegmentIndex;
			if( maxIndex > segments.Length)
			{
				maxIndex = segments.Length;
			}
			for( int i = segmentsRange.clampedStartIndex; i < maxIndex;i++)
			{
				if( discardedSegments.Contains( i ) == false )
				{
					discardedSegments.Add( i );
					segmentsDiscarded++;
				}
			}

			return segmentsDiscarded;
		}

		/// <summary>
		/// Removes listed indices that fall in the same clamped range and returns how many were
		/// removed. It walks backward so that RemoveAt does not shift entries not yet visited. The
		/// snapshot is left untouched.
		/// </summary>
		public int		PutbackSegmentsWithRange(SegmentsRange segmentsRange)
		{
			int			maxIndex = segmentsRange.endSegmentIndex;
			if( maxIndex > segments.Length)
			{
				maxIndex = segments.Length;
			}
			int			segmentsPutback = 0;
			for( int i = discardedSegments.Count - 1; i >= 0; i--)
			{
				int		index = discardedSegments[ i ];
				if( index >= segmentsRange.clampedStartIndex && index < maxIndex )
				{
					discardedSegments.RemoveAt( i );
					segmentsPutback++;
				}
			}
			return segmentsPutback;
		}

		/// <summary>
		/// Commits by dropping the snapshot, so a later rollback cannot undo this edit.
		/// </summary>
		public void		ApplyDiscardedSegments()
		{
			m_savedDiscardedSegments = null;
		}

		public bool		DiscardLastSegmentsChanges()
		{
			return ResetDiscardedSegments();
		}
    }

	/// <summary>
	/// Joint between two walls. Only the Corner style owns a vertex ring, starting at
	/// baseVertexIndex; other styles use -1 and have no vertices. Cap triangles are generated only
	/// when valid is true, and valid defaults to false.
	/// </summary>
	public class WallCapVertexInfo : IGeneratedPart
	{
		public int				baseVertexIndex;
		public int				vertexCount;
		public JointStyle		capStyle;
		public float			capAngle;
		public bool				valid;

		public int				IndexOfVertex( int index ) { return baseVertexIndex + index; }
		public GeneratedPartType	partType { get { return GeneratedPartType.Joint; } }
	}

	/// <summary>
	/// Cross-section to extrude. Vertices lie in the XY plane. Rotating them about Y turns the
	/// shape's X axis across the wall and keeps Y vertical.
	/// </summary>
	public class ExtrusionShape
	{
		private Vector3[]	m_vertices;

		/// <summary>
		/// Returns a fresh copy on each read, or null when no vertices are set. ExtrudeMeshEdges
		/// relies on this to get three independent arrays that it rotates in place.
		/// </summary>
		public Vector3[]	vertices
		{
			get
			{
				return (Vector3[])m_vertices?.Clone();
			}
		}

		public int[]		triangles;
		public Vector2[]	uvs;
		/// <summary>
		/// Shape width along X. The mesh constructor takes it as twice bounds.extents.x.
		/// ExtrudeMeshEdges uses it as the length of its ring intersection test lines.
		/// </summary>
		public float		shapeWidth;
		public MeshExtrusion.Edge[] shapeEdges;

		/// <summary>
		/// Set to true only by the Mesh constructor, once the edges have been chained. The polygon
		/// constructors leave it false.
		/// </summary>
		public bool			AreEdgesSequential { get; private set; }

		/// <summary>
		/// Takes vertices, triangles and uv from the mesh, and chains the mesh's manifold edges end
		/// to start. uvs may be empty, in which case extrusion adds no UVs.
		/// </summary>
		public ExtrusionShape(Mesh shapeMesh)
		{
			AreEdgesSequential = false;
			this.m_vertices = shapeMesh.vertices;
			this.triangles = shapeMesh.triangles;
			this.uvs = shapeMesh.uv;
			this.shapeWidth = shapeMesh.bounds.extents.x*2.0f;
			this.shapeEdges = MakeEdgesSequential( BuildManifoldEdgesForMesh( shapeMesh ) );
			AreEdgesSequential = true;
		}

		/// <summary>
		/// One vertex per polygon point at z = 0. UVs are all zero, and no triangles are stored.
		/// </summary>
		public ExtrusionShape(IList<Vector2> shape, bool closed = true )
		{
			m_vertices = Utils.ConvertPoints<Vector2, Vector3>( shape, 
				(Vector2 v2) => { return (Vector3)v2; } ).ToArray();
			triangles = null;
			uvs = new Vector2[shape.Count];
			shapeWidth = Utils.PolygonBounds( shape ).width;
			shapeEdges = Utils.MeshEdgesOfPolygon( shape, closed );
		}
		/// <summary>
		/// With separateVerticesOfEdges, each point is stored twice, except the first and last
		/// points of an open shape. Example: an open shape p0,p1,p2 gives p0,p1,p1,p2 (3·2-2 = 4
		/// vertices); a closed one gives p0,p0,p1,p1,p2,p2.
		/// </summary>
		public ExtrusionShape(IList<Vector2> shape, 
			bool separateVerticesOfEdges,
			bool closed = true)
		{
			if( separateVerticesOfEdges )
			{
				int n = shape.Count;
				m_vertices = new Vector3[ n*2 - (closed ? 0 : 2) ];
				int index = 0;
				for( int i = 0; i < n; i++)
				{
					m_vertices[ index ] = (Vector3)shape[ i ];
					if( ( i == 0 || i == (n-1) ) && !closed)
					{
						index += 0;
					}
					else
					{
						m_vertices[ ++index ] = (Vector3)shape[ i ];
					}
					index++;
				}
			}
			else
			{
				m_vertices = Utils.ConvertPoints<Vector2, Vector3>( shape,
					delegate( Vector2 v2 ) { return (Vector3)v2; } ).ToArray();
			}
			triangles = null;
			// Sized to the vertex array, so extrusion adds one zero UV per emitted vertex.
			uvs = new Vector2[m_vertices.Length];
			shapeWidth = Utils.PolygonBounds( shape ).width;
			shapeEdges = Utils.MeshEdgesOfPolygon( m_vertices,
				 separateVerticesOfEdges, closed,
				 delegate(Vector3 v3) { return (Vector2)v3; } );
		}
	}

	/// <summary>
	/// Accumulates the output of one extrusion run. vertices and uvs are only appended; triangles
	/// are cleared and rebuilt; generatedParts lists walls and caps in creation order;
	/// generatedMesh is the one Mesh object that gets filled.
	/// </summary>
	public class MeshData
	{
		public List<Vector3>	vertices;
		public List<int>		triangles;
		public List<Vector2>	uvs;
		/// <summary>
		/// Ring-relative edge offsets, recorded once while the first wall is built. Every later
		/// wall and corner cap reuses them, so all of them must use the same shape.
		/// </summary>
		public List<MeshExtrusion.Edge> edges;

		public float			shapeWidth;
		/// <summary>
		/// Running segment number shared by every wall's GenerateTriangles. GenerateMeshForMeshData
		/// resets it to 0 before a rebuild.
		/// </summary>
		public int				currentSegmentIndex;

		/// <summary>
		/// Global segment numbers, in the running-counter numbering, that are never triangulated.
		/// </summary>
		private List<int>				m_discardedSegments;

		/// <summary>
		/// The wall that holds an uncommitted discard edit, or null.
		/// </summary>
		private IGeneratedPart			m_lastModifiedPart;

		private List<IGeneratedPart>	m_generatedParts;
		public List<IGeneratedPart>		generatedParts
		{
			get
			{
				return m_generatedParts;
			}
		}

		private Mesh					m_generatedMesh;
		public Mesh						generatedMesh
		{
			get
			{
				return m_generatedMesh;
			}
		}

		/// <summary>
		/// The list is copied, so later changes to the caller's list have no effect. A null list
		/// means nothing is discarded.
		/// </summary>
		public MeshData(List<int>	discardedSegments)
		{
			vertices	= new List<Vector3>();
			triangles	= new List<int>();
			uvs			= new List<Vector2>();
			if( discardedSegments == null)
			{
				m_discardedSegments = new List<int>();
			}
			else
			{
				m_discardedSegments = new List<int>( discardedSegments );
			}
			currentSegmentIndex = 0;

			m_generatedParts = new List<IGeneratedPart>();

			m_generatedMesh = new Mesh();
		}

		public bool		ShouldDiscardSegmentWithIndex(int segmentIndex)
		{
			return m_discardedSegments.Contains( segmentIndex );
		}

		public void		ClearTriangles()
		{
			triangles.Clear();
		}

		/// <summary>
		/// Scans walls in part order and takes the first one whose line contains the point, per
		/// Utils.IsPointOnLineSegment. If that wall's segment there is discarded and
		/// ignoreDiscardedSegments is false, the scan moves on to later walls. The result holds the
		/// local segment index, the index in generatedParts, and the wall ordinal; all three are -1
		/// when no wall matches.
		/// </summary>
		public SegmentIndex	SegmentIndexUnderPoint(Vector3 snappedPoint, bool ignoreDiscardedSegments)
		{
			Debug.DrawLine( snappedPoint, snappedPoint + Vector3.up*5.0f, Color.red, 5 );
			int edgeIndex = 0;
			for( int p = 0; p < m_generatedParts.Count; p++)
			{
				IGeneratedPart part = m_generatedParts[ p ];
				if( part.partType == GeneratedPartType.Edge)
				{
					edgeIndex++;
					WallVertexInfo wallVertexInfo = part as WallVertexInfo;
					
					if( Utils.IsPointOnLineSegment( wallVertexInfo.wallStart, wallVertexInfo.wallEnd, snappedPoint, 0.001 ) )
					{
						// point is on this segment
						Vector3 segmentDirection = wallVertexInfo.wallEnd - wallVertexInfo.wallStart;
						// The offset is measured back from the end, so the ratio below is the
						// fraction still remaining to wallEnd.
						Vector3 offsetFromEnd = wallVertexInfo.wallEnd - snappedPoint;

						// find the percentage of the segment at which the point is
						float percentageOfSegment;
						// Walls with no X extent divide along Z instead, which avoids a zero X
						// denominator.
						if( segmentDirection.x == 0.0f && segmentDirection.z != 0.0f)
						{
							percentageOfSegment = offsetFromEnd.z / segmentDirection.z;
						}
						else
						{
							percentageOfSegment = offsetFromEnd.x / segmentDirection.x;
						}
						
						float		edgeMinDistance = 1.0f/wallVertexInfo.segments.Length;
						// Fraction from the start divided by the segment width. For a wall from
						// x=0 to x=4 with 4 segments, a point at x=1.2 gives 0.3/0.25 = 1.2, which
						// falls in segment 1.
						int			segmentIndex = Mathf.Clamp( Mathf.FloorToInt( (1.0f - percentageOfSegment)/ edgeMinDistance ), 0, wallVertexInfo.segments.Length - 1 );

						// The clamp keeps a point exactly on wallEnd in the last segment. Example:
						// the fraction remaining is 0, (1-0)/0.25 = 4, and the result is clamped
						// to 3.
						if( ignoreDiscardedSegments || !wallVertexInfo.discardedSegments.Contains( segmentIndex ) )
						{
							return new SegmentIndex(segmentIndex, p, edgeIndex-1);
						}
					}
				}
			}

			return new SegmentIndex( -1, -1, -1 );
		}

		/// <summary>
		/// Wraps a single segment in a one-long range. Returns true only if it was newly discarded.
		/// An invalid index yields no wall and returns false.
		/// </summary>
		public bool		DiscardSegmentWithIndex(SegmentIndex segmentIndex)
		{
			SegmentsRange segmentRange = new SegmentsRange(segmentIndex, 1);
			return DiscardSegmentsWithRange( segmentRange ) > 0;
		}

		public bool		DiscardSegmentUnderPoint(Vector3 snappedPoint)
		{
			SegmentIndex segmentIndex = SegmentIndexUnderPoint( snappedPoint, false );
			return DiscardSegmentWithIndex( segmentIndex );
		}

		/// <summary>
		/// Returns null when partIndex is out of range or points at a cap.
		/// </summary>
		public WallVertexInfo		EdgeForRange(SegmentsRange segmentsRange)
		{
			if( segmentsRange.partIndex < 0 || segmentsRange.partIndex >= m_generatedParts.Count)
			{
				return null;
			}
			IGeneratedPart part = m_generatedParts[ segmentsRange.partIndex ];
			if( part.partType != GeneratedPartType.Edge)
			{
				return null;
			}
			return part as WallVertexInfo;
		}

		/// <summary>
		/// A pending edit on a different wall is rolled back first, so at most one wall has an
		/// uncommitted change. Example: discard on wall A, then on wall B without
		/// ApplyDiscardedSegments, and A's edit is undone.
		/// </summary>
		public int					DiscardSegmentsWithRange(SegmentsRange segmentsRange)
		{
			WallVertexInfo edge = EdgeForRange( segmentsRange );
			if( edge == null )
			{
				return 0;
			}
			if( (object)m_lastModifiedPart != (object)edge && m_lastModifiedPart != null)
			{
				DiscardLastSegmentsChanges();
			}
			m_lastModifiedPart = edge;
			return edge.AddDiscardedSegmentsRange( segmentsRange );
		}

		/// <summary>
		/// Changes the wall's list directly. It does not update m_lastModifiedPart.
		/// </summary>
		public int					PutbackSegmentsWithRange(SegmentsRange segmentsRange)
		{
			WallVertexInfo edge = EdgeForRange( segmentsRange );
			if( edge == null )
			{
				return 0;
			}
			return edge.PutbackSegmentsWithRange( segmentsRange );
		}

		/// <summary>
		/// Returns true only when the range's end index reaches or passes the wall's segment count.
		/// </summary>
		public bool					CanDiscardSegment(SegmentsRange segmentsRange)
		{
			if( segmentsRange.partIndex >= m_generatedParts.Count)
			{
				return false;
			}
			IGeneratedPart part = m_generatedParts[ segmentsRange.partIndex ];
			if( part.partType != GeneratedPartType.Edge)
			{
				return false;
			}
			WallVertexInfo edge = part as WallVertexInfo;
			return segmentsRange.endSegmentIndex >= edge.segments.Length;
		}

		/// <summary>
		/// Rolls back the pending edit on the last modified wall and stops tracking that wall.
		/// Returns whether anything was restored.
		/// </summary>
		public bool		DiscardLastSegmentsChanges()
		{
			if( m_lastModifiedPart == null )
			{
				return false;
			}
			bool		changed = false;
			if( m_lastModifiedPart.partType == GeneratedPartType.Edge)
			{
				changed = ( m_lastModifiedPart as WallVertexInfo ).DiscardLastSegmentsChanges() ;
			}
			m_lastModifiedPart = null;
			return changed;
		}

		/// <summary>
		/// Commits the pending edit on the last modified wall and stops tracking it.
		/// </summary>
		public void ApplyDiscardedSegments()
		{
			if( m_lastModifiedPart == null )
			{
				return;
			}
			if( m_lastModifiedPart.partType == GeneratedPartType.Edge)
			{
				( m_lastModifiedPart as WallVertexInfo ).ApplyDiscardedSegments();
			}
			m_lastModifiedPart = null;
		}

		/// <summary>
		/// Returns the wall's live list, not a copy, or null for a cap. Changes to it take effect
		/// on the next rebuild.
		/// </summary>
		public List<int>		DiscardedSegmentsOfPart(int partIndex)
		{
			IGeneratedPart part = m_generatedParts[ partIndex ];
			if( part.partType == GeneratedPartType.Edge)
			{
				return ( part as WallVertexInfo ).discardedSegments;
			}
			return null;
		}
	}

	/// <summary>
	/// Edge marks a wall (WallVertexInfo), Segment marks one wall segment, and Joint marks a cap.
	/// generatedParts receives walls and caps only.
	/// </summary>
	public enum GeneratedPartType
	{
		Edge,
		Segment,
		Joint
	}

	public interface IGeneratedPart
	{
		GeneratedPartType	partType { get; }
	}

	/// <summary>
	/// Builds one wall. It makes three rotated copies of the shape: one for the first ring
	/// (startAngle), one for intermediate rings (90°, square to the wall) and one for the last ring
	/// (endAngle). Each copy is stretched along X by 1/cos(90-angle); for example, 135° gives
	/// 1/cos45 ≈ 1.414, and 90° gives 1. It then places segmentsCount+1 rings evenly along the
	/// edge, records segment spans, triangulates and registers the wall as a part.
	/// </summary>
	private WallVertexInfo ExtrudeMeshEdges(ExtrusionShape shape,
		Vector3 edgeStart, Vector3 edgeEnd, MeshData meshData, 
		int segmentsCount, 
		float startAngle, float endAngle)
	{
		// Example: edge (0,0,0)→(4,0,0) with 4 segments gives step (1,0,0).
		Vector3		step			= ( ( edgeEnd - edgeStart ) )/(float)segmentsCount;
		Vector3[]	shapeVertices	= shape.vertices;
		Vector3[]	edgeStartVertices	= shape.vertices;
		Vector3[]	edgeEndVertices		= shape.vertices;
		int			edgeCount		= shape.shapeEdges.Length;

		WallVertexInfo				wallVertexInfo = new WallVertexInfo( segmentsCount );
		wallVertexInfo.baseVertexIndex = meshData.vertices.Count;
		wallVertexInfo.vertexCount = shape.shapeEdges.Length * (this.segments + 1);
		wallVertexInfo.wallStart = edgeStart;
		wallVertexInfo.wallEnd = edgeEnd;
		wallVertexInfo.wallAngle = angleOfSegment( edgeStart , edgeEnd );
		// Normalized to [0, 360) so that joint arithmetic in ExtrudeShapeAlongPath compares like
		// ranges.
		if( wallVertexInfo.wallAngle < 0 )
		{
			wallVertexInfo.wallAngle += 360;
		}

		Vector3		p1, p2;

		// Maps a shape vertex index to its mesh vertex index within the current ring. It is reset
		// per ring, so a vertex shared by several shape edges is emitted once per ring.
		int[]		usedVertices = new int[shapeVertices.Length];

		bool		addedEdges = false;
		// Only the first wall built into this MeshData records edges; later walls reuse them.
		if( meshData.edges == null )
		{
			meshData.edges = new List<MeshExtrusion.Edge>(shape.shapeEdges.Length);
			addedEdges = true;
		}

		int								newVerticesCount = meshData.vertices.Count;
		int								oldVerticesCount = newVerticesCount;
		bool							drawDebug = false;

		// Slot 0 is the first ring, slot 1 the intermediate rings and slot 2 the last ring. The
		// same slots index the angle and stretch arrays.
		Vector3[][] allSegmentsVertices = new Vector3[][] {shapeVertices, edgeStartVertices, edgeEndVertices};
		float[] allSegmentsOffsetScale = new float[3];
		float[] allSegmentsAngles = new float[] {startAngle, 90, endAngle};
		Matrix4x4 rotationMatrix = new Matrix4x4();
		for( int s = 0; s < allSegmentsVertices.Length; s++ )
		{
			float rotationAngle = 90 - allSegmentsAngles[s];
			allSegmentsOffsetScale[s] = 1 / Mathf.Cos( rotationAngle * Mathf.Deg2Rad );
		}
		// Each line runs from one end of the wall along its ring's -X direction, with length
		// shapeWidth times the stretch. If Utils.CheckIntersections reports that they cross, the
		// start angle is re-aimed from edgeStart toward the far point of the end line, and its
		// stretch is recomputed.
		Line edgeStartWallInfo = new Line(edgeStart, Quaternion.Euler(0, wallVertexInfo.wallAngle + startAngle, 0) * (new Vector3(-meshData.shapeWidth* allSegmentsOffsetScale[0] ,0,0)) + edgeStart);
		Line edgeEndWallInfo = new Line(edgeEnd, Quaternion.Euler(0, wallVertexInfo.wallAngle + endAngle, 0) * (new Vector3(-meshData.shapeWidth* allSegmentsOffsetScale[2],0,0)) + edgeEnd);
		if( Utils.CheckIntersections( edgeStartWallInfo, edgeEndWallInfo ) )
		{
			Debug.DrawLine(edgeStartWallInfo.p0, edgeStartWallInfo.p1, Color.green, 5);
			Debug.DrawLine(edgeEndWallInfo.p0, edgeEndWallInfo.p1, Color.red, 5);
			// correct edges
			Debug.DrawLine( edgeStart, edgeEndWallInfo.p1, Color.red, 5 );
			allSegmentsAngles[0] = angleOfSegment( edgeStart, edgeEndWallInfo.p1) - wallVertexInfo.wallAngle;
			float rotationAngle = 90 - allSegmentsAngles[0];
			allSegmentsOffsetScale[0] = 1 / Mathf.Cos( rotationAngle * Mathf.Deg2Rad );
		}
		for( int s = 0; s < allSegmentsVertices.Length; s++ )
		{
			// Only rotation and X stretch go in the matrix; each ring's position along the edge is
			// added per vertex below.
			rotationMatrix.SetTRS( Vector3.zero, Quaternion.Euler( 0, wallVertexInfo.wallAngle + allSegmentsAngles[s], 0 ),
				new Vector3(allSegmentsOffsetScale[ s], 1,1) );
			Vector3[]	segmentVertices	= allSegmentsVertices[s];
			for( int i = 0; i < segmentVertices.Length; i++ )
			{
				segmentVertices[i] = rotationMatrix.MultiplyPoint3x4( segmentVertices[i] );
			}
		}

		int				intermediateVerticesStartIndex2 = -1;
		// The bound is inclusive, giving segmentsCount+1 rings.
		for( int j = 0; j <= segmentsCount; j++ )
		{
			for( int u = 0; u < shapeVertices.Length; u++) { usedVertices[u] = -1;}
			{
				Vector3[]		segmentShapeVertices;
				Color			segmentDebugColor;
				p2 = edgeStart + (step)*j;
				if( j == 0 )
				{
					segmentShapeVertices = shapeVertices;
					segmentDebugColor = Color.green;
				}
				else if( j == segmentsCount)
				{
					segmentShapeVertices = edgeEndVertices;
					segmentDebugColor = Color.red;
				}
				else
				{
					segmentShapeVertices = edgeStartVertices;
					segmentDebugColor = Color.yellow;
				}

				for( int e = 0; e < edgeCount; e++)
				{
					MeshExtrusion.Edge				edge = shape.shapeEdges[ e ];
					Vector3							v0, v1;
					int								index0, index1;
					if( usedVertices[ edge.vertexIndex[0] ] == -1 )
					{
						v0 = segmentShapeVertices[ edge.vertexIndex[0] ] + p2;
						usedVertices[ edge.vertexIndex[0] ] = newVerticesCount;
						meshData.vertices.Add( v0 );
						if( shape.uvs.Length > 0 )
						{
							meshData.uvs.Add( shape.uvs[edge.vertexIndex[0] ] );
						}

						index0 = newVerticesCount;
						newVerticesCount++;
					}
					else
					{
						index0 = usedVertices[ edge.vertexIndex[0] ];
						v0 = meshData.vertices[ index0 ];
					}

					if( usedVertices[ edge.vertexIndex[1] ]  == -1 )
					{
						v1 = segmentShapeVertices[ edge.vertexIndex[1] ] + p2;
						usedVertices[ edge.vertexIndex[1] ] = newVerticesCount;
						meshData.vertices.Add( v1 );
						if( shape.uvs.Length > 0 )
						{
							meshData.uvs.Add( shape.uvs[ edge.vertexIndex[1] ] );
						}

						index1 = newVerticesCount;
						newVerticesCount++;
					}
					else
					{
						index1 = usedVertices[edge.vertexIndex[1] ];
						v1 = meshData.vertices[index1];
					}
					// The sentinel is -1 only during the first ring (j = 0), so edges are recorded
					// once, as offsets from the wall's first vertex, which makes them
					// ring-relative.
					if( ( intermediateVerticesStartIndex2 == -1 ) && ( addedEdges ) )
					{
						MeshExtrusion.Edge newEdge = new MeshExtrusion.Edge();
						newEdge.vertexIndex[0] = index0 - oldVerticesCount;
						newEdge.vertexIndex[1] = index1 - oldVerticesCount;
						meshData.edges.Add( newEdge );
					}

					if( drawDebug && ( debugDrawTransform != null ) )
					{
						v0 = debugDrawTransform.TransformPoint( v0 );
						v1 = debugDrawTransform.TransformPoint( v1 );
						Debug.DrawLine( v0, v1, segmentDebugColor, 5);
					}
				}
			}
			// After the first ring, this holds the vertex count of one ring. All rings come from
			// the same shape edges, so they all have this size.
			if( intermediateVerticesStartIndex2 == -1)
			{
				intermediateVerticesStartIndex2 = newVerticesCount - oldVerticesCount;
			}
		}

		// Segment i starts i rings after the wall's first vertex and spans two rings. Example:
		// ring size 4, first vertex 10, 3 segments → bases 10, 14, 18, and the last end ring
		// starts at 22.
		for( int i = 0; i < segmentsCount; i++ )
		{
			WallSegmentVertexInfo			newSegment;
			newSegment.baseVertexIndex = oldVerticesCount + ( i*intermediateVerticesStartIndex2 );
			newSegment.vertexCount = intermediateVerticesStartIndex2 * 2;
			newSegment.segmentStart = edgeStart + step*i;
			newSegment.segmentEnd = newSegment.segmentStart + step;
			wallVertexInfo.AddSegment( newSegment );
		}

		// Triangles are made at once from the current counter value, so the global segment
		// numbering follows the order in which walls are built.
		wallVertexInfo.GenerateTriangles( meshData );
		meshData.generatedParts.Add( wallVertexInfo );
		return wallVertexInfo;
	}

	/// <summary>
	/// Variant that reads a mesh directly. It converts the endpoints into debugDrawTransform's
	/// local space, rotates three copies without stretching, and adds no UVs. It also leaves
	/// meshData.edges unset and does not register the wall in generatedParts, so GenerateTriangles
	/// uses its ring-loop path.
	/// </summary>
	private WallVertexInfo ExtrudeMesh(Mesh srcMesh,
				Vector3 edgeStart, Vector3 edgeEnd, MeshData meshData, int segmentsCount, float startAngle, float endAngle)
	{
		edgeStart = debugDrawTransform.InverseTransformPoint( edgeStart );
		edgeEnd = debugDrawTransform.InverseTransformPoint( edgeEnd );
		Vector3		step	= ( ( edgeEnd - edgeStart ) )/(float)segmentsCount;
		MeshExtrusion.Edge[] meshEdges	= MeshExtrusion.BuildManifoldEdges( srcMesh );
		Vector3[]		vertices		= (Vector3[])srcMesh.vertices.Clone();
		Vector3[]		edgeStartVertices	= (Vector3[])srcMesh.vertices.Clone();
		Vector3[]		edgeEndVertices	= (Vector3[])srcMesh.vertices.Clone();

		WallVertexInfo				wallVertexInfo = new WallVertexInfo( segmentsCount );
		wallVertexInfo.baseVertexIndex = meshData.vertices.Count;
		wallVertexInfo.vertexCount = meshEdges.Length * (this.segments + 1);
		wallVertexInfo.wallStart = edgeStart;
		wallVertexInfo.wallEnd = edgeEnd;
		wallVertexInfo.wallAngle = angleOfSegment( edgeStart , edgeEnd );

		Vector3		p1, p2;

		int[]		usedVertices = new int[vertices.Length];


		int								newVerticesCount = meshData.vertices.Count;
		int								oldVerticesCount = newVerticesCount;
		bool							drawDebug = false;

		Vector3[][] allSegmentsVertices = new Vector3[][] {vertices, edgeStartVertices, edgeEndVertices};
		// Despite the array's name, it holds the per-slot rotation angles: start, 90 and end.
		float[] allSegmentsOffsetScale = new float[] {startAngle, 90, endAngle};
		Matrix4x4 rotationMatrix = new Matrix4x4();
		for( int s = 0; s < allSegmentsVertices.Length; s++ )
		{
			rotationMatrix.SetTRS( Vector3.zero, Quaternion.Euler( 0, wallVertexInfo.wallAngle + allSegmentsOffsetScale[s], 0 ), Vector3.one );
			Vector3[]	segmentVertices	= allSegmentsVertices[s];
			for( int i = 0; i < segmentVertices.Length; i++ )
			{
				segmentVertices[i] = rotationMatrix.MultiplyPoint3x4( segmentVertices[i] );
			}
		}

		for( int j = 0; j <= segmentsCount; j++ )
		{
			for( int u = 0; u < vertices.Length; u++) { usedVertices[u] = -1;}
			{
				Vector3[]		segmentShapeVertices;
				Color			segmentDebugColor;
				p2 = edgeStart + (step)*j;
				if( j == 0 )
				{
					segmentShapeVertices = vertices;
					segmentDebugColor = Color.green;
				}
				else if ( j == segmentsCount)
				{
					segmentShapeVertices = edgeEndVertices;
					segmentDebugColor = Color.red;
				}
				else
				{
					segmentShapeVertices = edgeStartVertices;
					segmentDebugColor = Color.yellow;
				}

				for( int e = 0; e < meshEdges.Length; e++)
				{
					MeshExtrusion.Edge				edge = meshEdges[ e ];
					Vector3							v0, v1;
					int								index0, index1;
					if( usedVertices[ edge.vertexIndex[0] ] == -1 )
					{
						v0 = segmentShapeVertices[ edge.vertexIndex[0] ] + p2;
						usedVertices[ edge.vertexIndex[0] ] = newVerticesCount;
						meshData.vertices.Add( v0 );
						
						index0 = newVerticesCount;
						newVerticesCount++;
					}
					else
					{
						index0 = usedVertices[ edge.vertexIndex[0] ];
						v0 = meshData.vertices[index0];
					}

					if( usedVertices[ edge.vertexIndex[1] ] == -1)
					{
						v1 = segmentShapeVertices[ edge.vertexIndex[1] ] + p2;
						usedVertices[ edge.vertexIndex[1] ] = newVerticesCount;
						meshData.vertices.Add( v1 );
						
						index1 = newVerticesCount;
						newVerticesCount++;
					}
					else
					{
						index1 = usedVertices[edge.vertexIndex[1] ];
						v1 = meshData.vertices[index1];
					}

					if( drawDebug && ( debugDrawTransform != null ) )
					{
						v0 = debugDrawTransform.TransformPoint( v0 );
						v1 = debugDrawTransform.TransformPoint( v1 );
						Debug.DrawLine( v0, v1, segmentDebugColor, 5);
					}
				}
			}
		}

		// Segment bases step by meshEdges.Length per ring. This matches the emitted ring size when
		// the boundary edges form closed loops, where each loop has as many vertices as edges.
		for( int i = 0; i < segmentsCount; i++ )
		{
			WallSegmentVertexInfo			newSegment;
			newSegment.baseVertexIndex = oldVerticesCount + ( i*meshEdges.Length );
			newSegment.vertexCount = meshEdges.Length * 2;
			newSegment.segmentStart = edgeStart + step*i;
			newSegment.segmentEnd = newSegment.segmentStart + step;
			wallVertexInfo.AddSegment( newSegment );
		}
		wallVertexInfo.GenerateTriangles( meshData );

		return wallVertexInfo;
	}

	/// <summary>
	/// Places one ring of shape vertices at the current wall's end, rotated to capAngle with no
	/// stretch, and draws it in magenta. Vertices are emitted in first-use order over shapeEdges,
	/// the same order ExtrudeMeshEdges uses, so meshData.edges offsets also index this ring.
	/// </summary>
	private WallCapVertexInfo	GenerateCornerWallVertices(ExtrusionShape shape,
		WallVertexInfo curWallInfo, float capAngle, MeshData meshData)
	{
		WallCapVertexInfo			capInfo = new WallCapVertexInfo();
		capInfo.capStyle = JointStyle.Corner;
		capInfo.capAngle = capAngle;
		float offsetScale = 1;
		Matrix4x4 rotationMatrix = Matrix4x4.TRS( curWallInfo.wallEnd, Quaternion.Euler( 0,
			capAngle,
			0 ),
			new Vector3(offsetScale,1,1) );
		Vector3[]	shapeVertices = shape.vertices;
		for( int i = 0; i < shapeVertices.Length; i++ )
		{
			shapeVertices[ i ] = rotationMatrix.MultiplyPoint3x4( shapeVertices[ i ] );
		}

		capInfo.baseVertexIndex = meshData.vertices.Count;
		capInfo.vertexCount = shape.shapeEdges.Length;
		int[]		usedVertices = new int[shapeVertices.Length];
		for( int u = 0; u < usedVertices.Length; u++ ) { usedVertices[u] = -1;}

		Vector3				p1, p2;
		int					index0, index1;
		int					newVerticesCount = meshData.vertices.Count;
		Vector2[]			uvs = shape.uvs;
		bool				drawDebug = true;
		for( int e = 0; e < shape.shapeEdges.Length; e++)
		{
			MeshExtrusion.Edge		edge = shape.shapeEdges[ e ];

			if( usedVertices[ edge.vertexIndex[0] ] == -1 )
			{
				p1 = shapeVertices[ edge.vertexIndex[0] ];
				usedVertices[ edge.vertexIndex[0] ] = newVerticesCount;
				meshData.vertices.Add( p1 );
				if( uvs.Length > 0 )
				{
					meshData.uvs.Add( uvs[edge.vertexIndex[0] ] );
				}

				index0 = newVerticesCount;
				newVerticesCount++;
			}
			else
			{
				index0 = usedVertices[ edge.vertexIndex[0] ];
				p1 = meshData.vertices[ index0 ];
			}

			if( usedVertices[ edge.vertexIndex[1] ] == -1 )
			{
				p2 = shapeVertices[ edge.vertexIndex[1] ];
				usedVertices[ edge.vertexIndex[1] ] = newVerticesCount;
				meshData.vertices.Add( p2 );
				if( uvs.Length > 0 )
				{
					meshData.uvs.Add( uvs[edge.vertexIndex[1] ] );
				}

				index1 = newVerticesCount;
				newVerticesCount++;
			}
			else
			{
				index1 = usedVertices[edge.vertexIndex[1] ];
				p2 = meshData.vertices[index1];
			}

			if( drawDebug )
			{
				Debug.DrawLine( p1, p2, Color.magenta, 5);
			}
		}
		return capInfo;
	}

	/// <summary>
	/// Only Corner creates vertices. Other styles get a cap with baseVertexIndex -1, and the caller
	/// sets valid.
	/// </summary>
	private WallCapVertexInfo	GenerateWallCapVertices(ExtrusionShape shape, 
		WallVertexInfo curWallInfo, JointStyle wallCapStyle, float capAngle, MeshData meshData)
	{
		switch( wallCapStyle )
		{
			case JointStyle.Corner:
				return GenerateCornerWallVertices( shape, curWallInfo, capAngle, meshData);
			default:
				return new WallCapVertexInfo() {  capStyle = wallCapStyle, baseVertexIndex = -1};
		}
	}

	/// <summary>
	/// Bridges wall1's end ring to wall2's start ring as a closed loop, using the same quad pattern
	/// as the ring-loop triangulation. The ring size is taken from wall1.vertexCount/2.
	/// </summary>
	private void	GenerateSimpleWallCap(WallVertexInfo wall1, WallVertexInfo wall2, MeshData meshData)
	{
		int			prevIndex = 0;
		int			curIndex = 0;
		int			vertCount = wall1.vertexCount/2;
		for( int i = 1; i <= vertCount; i++ )
		{
			curIndex = ( i == vertCount ) ? 0 : i;
			meshData.triangles.Add( wall1.IndexOfEndVertex( curIndex ) );
			meshData.triangles.Add( wall1.IndexOfEndVertex( prevIndex) );
			meshData.triangles.Add( wall2.IndexOfStartVertex( prevIndex) );
			meshData.triangles.Add( wall1.IndexOfEndVertex( curIndex ) );
			meshData.triangles.Add( wall2.IndexOfStartVertex( prevIndex) );
			meshData.triangles.Add( wall2.IndexOfStartVertex( curIndex ) );
			prevIndex = curIndex;
		}
	}

	/// <summary>
	/// Per shape edge, one quad joins wall1's end ring to the cap ring and a second joins the cap
	/// ring to wall2's start ring, giving four triangles in all.
	/// </summary>
	private void GenerateCornerWallCap(WallVertexInfo wall1, WallVertexInfo wall2, WallCapVertexInfo capInfo, MeshData meshData)
	{
		for( int e = 0; e < meshData.edges.Count; e++ )
		{
			MeshExtrusion.Edge edge = meshData.edges[ e ];
			meshData.triangles.Add( wall1.IndexOfEndVertex( edge.vertexIndex[1] ) );
			meshData.triangles.Add( wall1.IndexOfEndVertex( edge.vertexIndex[0] ) );
			meshData.triangles.Add( capInfo.IndexOfVertex( edge.vertexIndex[0] ) );

			meshData.triangles.Add( wall1.IndexOfEndVertex( edge.vertexIndex[1] ) );
			meshData.triangles.Add( capInfo.IndexOfVertex( edge.vertexIndex[0] ) );
			meshData.triangles.Add( capInfo.IndexOfVertex( edge.vertexIndex[1] ) );

			meshData.triangles.Add( capInfo.IndexOfVertex( edge.vertexIndex[1] ) );
			meshData.triangles.Add( capInfo.IndexOfVertex( edge.vertexIndex[0] ) );
			meshData.triangles.Add( wall2.IndexOfStartVertex( edge.vertexIndex[0] ) );

			meshData.triangles.Add( capInfo.IndexOfVertex( edge.vertexIndex[1] ) );
			meshData.triangles.Add( wall2.IndexOfStartVertex( edge.vertexIndex[0] ) );
			meshData.triangles.Add( wall2.IndexOfStartVertex( edge.vertexIndex[1] ) );
		}
	}

	/// <summary>
	/// The cap is registered before triangulation so that GenerateMeshForMeshData meets it again in
	/// the same position on every rebuild.
	/// </summary>
	private void	GenerateEdgesCap(WallVertexInfo wall1, WallVertexInfo wall2, WallCapVertexInfo capInfo, MeshData meshData)
	{
		meshData.generatedParts.Add( capInfo );
		GenerateEdgesCapTriangles( wall1, wall2, capInfo, meshData );
	}

	private void GenerateEdgesCapTriangles(WallVertexInfo wall1, WallVertexInfo wall2, WallCapVertexInfo capInfo, MeshData meshData)
	{
		if( !capInfo.valid )
		{
			return;
		}
		switch( capInfo.capStyle )
		{
		case JointStyle.None:
			return;
		case JointStyle.Simple:
			GenerateSimpleWallCap(wall1, wall2, meshData);
			break;
		case JointStyle.Corner:
			GenerateCornerWallCap( wall1, wall2, capInfo, meshData );
			break;
		}
	}

	/// <summary>
	/// angle1 is the angle between the new wall and the previous wall reversed; angle2 is the angle
	/// between the new wall and the previous wall as drawn. capAngle is the new wall's heading plus
	/// half of angle1. Example: previous wall along +X, new wall along +Z: heading -90, angle1 90,
	/// capAngle -45; angle2 90 gives a start angle of 90. The ring sits at prevWallInfo.wallEnd.
	/// </summary>
	private WallCapVertexInfo	CreateCapBetween(ExtrusionShape shape, 
		Vector3 currentWallStart, Vector3 currentWallEnd, WallVertexInfo prevWallInfo,
		JointStyle jointStyle, MeshData meshData, out float nextEdgeStartAngle)
	{
		float				angle1 = Vector3.Angle( currentWallEnd - currentWallStart, prevWallInfo.wallStart - prevWallInfo.wallEnd );
		float				angle2 = Vector3.Angle( currentWallEnd - currentWallStart, prevWallInfo.wallEnd - prevWallInfo.wallStart );
		const float wallAngleInset = 0;
		float capAngle = angleOfSegment( currentWallStart, currentWallEnd ) + (angle1)/2.0f + wallAngleInset;
		bool	valid = true;
		if( angle2 >= 135 )
		{
			nextEdgeStartAngle = 135;
		}
		else
		{
			nextEdgeStartAngle = 90;
		}
		if( !valid )
		{
			jointStyle = JointStyle.None;
		}
		return GenerateWallCapVertices( shape, prevWallInfo, jointStyle, capAngle, meshData);
	}

	/// <summary>
	/// Wraps meshData.generatedMesh in a new GameObject with a MeshFilter and a MeshRenderer that
	/// uses material as its shared material.
	/// </summary>
	public static GameObject GenerateGameObjectForMeshData(MeshData meshData, Material material, string gameObjectName = null)
	{
		GameObject		go = new GameObject( gameObjectName );
		go.AddComponent<MeshFilter>().mesh = meshData.generatedMesh;
		go.AddComponent<MeshRenderer>().sharedMaterial = material;
		return go;
	}

	/// <summary>
	/// Rebuilds only the triangles from stored vertices, applying the current discards. Parts are
	/// walked in creation order, and a Joint bridges the two most recent walls. When two Joints are
	/// adjacent (the closing cap of a closed path), the second one bridges the last wall to
	/// generatedParts[0], the first wall. The counter is reset so that segment numbers match the
	/// first build.
	/// </summary>
	public Mesh	GenerateMeshForMeshData(MeshData meshData)
	{
		WallVertexInfo		currentEdge = null;
		WallVertexInfo		prevEdge = null;
		bool				hasCapInfo = false;

		meshData.ClearTriangles();
		meshData.currentSegmentIndex = 0;

		for( int p = 0; p < meshData.generatedParts.Count; p++)
		{
			IGeneratedPart part = meshData.generatedParts[p];
			switch( part.partType)
			{
			case GeneratedPartType.Joint:
				WallCapVertexInfo capInfo = part as WallCapVertexInfo;
				if( hasCapInfo )
				{
					prevEdge = currentEdge;
					currentEdge = meshData.generatedParts[ 0 ] as WallVertexInfo;
				}
				GenerateEdgesCapTriangles( prevEdge, currentEdge, capInfo, meshData );
				hasCapInfo = true;
				break;
			case GeneratedPartType.Edge:
				prevEdge = currentEdge;
				currentEdge = part as WallVertexInfo;

				currentEdge.GenerateTriangles( meshData );
				hasCapInfo = false;
				break;
			}
		}

		// Vertices are assigned before triangles because Unity checks triangle indices against the
		// mesh's current vertex count.
		meshData.generatedMesh.vertices = meshData.vertices.ToArray();
		meshData.generatedMesh.triangles = meshData.triangles.ToArray();
		meshData.generatedMesh.uv = meshData.uvs.ToArray();
		meshData.generatedMesh.RecalculateNormals();
		meshData.generatedMesh.RecalculateTangents();
		meshData.generatedMesh.RecalculateBounds();
		return meshData.generatedMesh;
	}

	/// <summary>
	/// Same as the overload below, but the supplied edges replace those derived from the mesh.
	/// </summary>
	public MeshData ExtrudeMeshAlongPath(Mesh sourceMesh, MeshExtrusion.Edge[] meshEdges, List<PathPoint> path, 
		bool closed, JointStyle jointStyle, List<int> discardedSegments)
	{
		ExtrusionShape		shape = new ExtrusionShape( sourceMesh );
		shape.shapeEdges = meshEdges;
		return ExtrudeShapeAlongPath( shape, path, closed, jointStyle, discardedSegments );
	}

	public MeshData ExtrudeMeshAlongPath(Mesh sourceMesh, List<PathPoint> path, 
		bool closed, JointStyle jointStyle, List<int> discardedSegments)
	{
		ExtrusionShape		shape = new ExtrusionShape( sourceMesh );
		return ExtrudeShapeAlongPath( shape, path, closed, jointStyle, discardedSegments );
	}

	/// <summary>
	/// Returns null for a null shape or path or for fewer than 2 points; fewer than 3 points forces
	/// an open path. Each pass builds the wall from prevPoint to path[i]. A closed path wraps i to
	/// -1, then 0, to build the closing wall, and a final cap then joins that wall to the first
	/// one. Turns are measured as next heading minus current heading, in degrees.
	/// </summary>
	public MeshData ExtrudeShapeAlongPath(ExtrusionShape shape, List<PathPoint> path, 
		bool closed, JointStyle jointStyle, List<int> discardedSegments = null)
	{
		if( shape == null || path == null)
		{
			return null;
		}
		if( path.Count < 2)
		{
			return null;
		}
		if( path.Count < 3 )
		{
			closed = false;
		}

		MeshData		meshData = new MeshData( discardedSegments );
		meshData.shapeWidth = shape.shapeWidth;

		WallVertexInfo		curEdge = new WallVertexInfo(1);
		WallVertexInfo		prevEdge = null;
		WallCapVertexInfo	capVertexInfo = new WallCapVertexInfo();
		float				angle1;
		WallVertexInfo		startEdge = null;
		float				angle2 = 0;
		float				jointAngle = 0;
		float				startJointAngle = 0;

		Vector3				prevPoint = path[ 0 ].point;
		for( int i = 1; i < path.Count; i++ )
		{
			Vector3			currentPoint = path[i].point;
			float			nextEdgeStartAngle = 90;
			float			nextEdgeEndAngle = 90;

			angle1 = angleOfSegment( prevPoint, currentPoint );
			if( angle1 < 0)
			{
				angle1 += 360;
			}
			float			curAngle = 0;
			// The last open wall compares its heading with itself, giving a turn of 0. A closed
			// path compares against the closing edge back to path[0].
			if( i == ( path.Count - 1 ) )
			{
				angle2 = closed ? angleOfSegment( currentPoint, path[0].point ) : angle1;
			}
			else
			{
				angle2 = angleOfSegment( currentPoint, path[i+1].point );
				if( angle2 < 0 )
				{
					angle2 += 360;
				}
			}
			if( angle2 < angle1 )
			{
				angle2 += 360;
			}
			curAngle = angle2 - angle1;
			
			// Example: a turn of 270 sets the end ring to 270/2 - 90 = 45; smaller positive turns
			// keep it square at 90.
			if( curAngle < 0.0f || curAngle >= 225.0f )
			{
				nextEdgeEndAngle = curAngle/2 - 90;
			}
			// Runs for the second wall onward and for the closing wall at i = 0. curEdge still
			// holds the previous wall here. startJointAngle is the turn measured at prevPoint on
			// the previous pass, and the cap is valid only when that turn is strictly between 0
			// and 225, so a straight continuation gets no cap triangles.
			if( i > 1 || ( i == 0 ) )
			{
				jointAngle = angle1 - curEdge.wallAngle;
				capVertexInfo = CreateCapBetween( shape,
					prevPoint, currentPoint, curEdge,
					jointStyle, meshData, out nextEdgeStartAngle );
				capVertexInfo.valid = startJointAngle > 0 && startJointAngle < 225;
			}
			else if( i == 1)
			{
				// For a closed path, the first wall's start angle depends on the turn at path[0]
				// from the closing edge. That turn is normalized to [0, 360).
				jointAngle = angle1;
				if( closed )
				{
					float angle3 = angleOfSegment( path[ path.Count - 1 ].point, prevPoint );
					if( angle3 < 0 )
					{
						angle3 += 360;
					}
					startJointAngle =  jointAngle - angle3;
					if( startJointAngle < 0 )
					{
						startJointAngle += 360;
					}
				}
			}
			// This overrides the angle from CreateCapBetween. Example: a turn of 270 gives a start
			// ring at 90 - 135 = -45.
			if( startJointAngle < 0 || startJointAngle >= 225 )
			{
				nextEdgeStartAngle = 90 - startJointAngle/2;
			}

			// path[i].segmentsCount splits this wall; at i = 0 that is path[0]'s count for the
			// closing wall.
			curEdge = ExtrudeMeshEdges( shape, prevPoint, currentPoint, meshData,
				path[ i ].segmentsCount, nextEdgeStartAngle, nextEdgeEndAngle );
			if( i > 1)
			{
				GenerateEdgesCap(prevEdge, curEdge, capVertexInfo, meshData );
			}
			else if( i == 1 )
			{	
				startEdge = curEdge;
			}
			else if ( i == 0 )
			{
				// The closing wall's cap joins it to the previous wall, and the loop then ends;
				// the saved turn is the one at path[0], which the final cap below reads.
				GenerateEdgesCap(prevEdge, curEdge, capVertexInfo, meshData );
				startJointAngle = curAngle;
				break;
			}
			prevPoint = currentPoint;
			prevEdge = curEdge;
			startJointAngle = curAngle;
			// Wrapping to -1 makes the next pass i = 0, the closing edge from the last point back
			// to path[0].
			if( closed && i == ( path.Count - 1 ) )
			{
				i = -1;
			}
		}

		// Joins the closing wall to the first wall. The start angle CreateCapBetween returns is
		// not needed here.
		if( closed && startEdge != null )
		{
			float		notUsed = 0;
			capVertexInfo = CreateCapBetween( shape, startEdge.wallStart, startEdge.wallEnd, curEdge, jointStyle, meshData, out notUsed );
			capVertexInfo.valid = startJointAngle > 0 && startJointAngle < 225;
			GenerateEdgesCap( curEdge, startEdge, capVertexInfo, meshData );
		}

		meshData.generatedMesh.vertices = meshData.vertices.ToArray();
		meshData.generatedMesh.triangles = meshData.triangles.ToArray();
		meshData.generatedMesh.uv = meshData.uvs.ToArray();
		meshData.generatedMesh.RecalculateNormals();
		meshData.generatedMesh.RecalculateTangents();
		meshData.generatedMesh.RecalculateBounds();

		return meshData;
	}

	public static MeshExtrusion.Edge[] BuildManifoldEdgesForMesh(Mesh sourceMesh)
	{
		return MakeEdgesSequential( MeshExtrusion.BuildManifoldEdges( sourceMesh ) );
	}
	/// <summary>
	/// Greedily chains edges so that each edge's vertexIndex[1] equals the next edge's
	/// vertexIndex[0], reversing an edge when only its end matches. Only the edge chosen last is
	/// excluded from the search. Needs at least one edge. A dead end stops the chain, and the
	/// remaining slots keep their default. Example: (0,1),(2,0),(1,2) becomes (0,1),(1,2),(2,0).
	/// </summary>
	private static MeshExtrusion.Edge[] MakeEdgesSequential(MeshExtrusion.Edge[] meshEdges)
	{
		MeshExtrusion.Edge[]		finalEdges = new MeshExtrusion.Edge[meshEdges.Length];
		int							i = 0;
		int							skip = 0;
		finalEdges[i] = meshEdges[i];
		while( i < meshEdges.Length - 1 )
		{
			MeshExtrusion.Edge		lastEdge = finalEdges[ i ];
			bool					found = false;
			for( int j = 0; j < meshEdges.Length; j++)
			{
				if( j != skip)
				{
					if( lastEdge.vertexIndex[1] == meshEdges[ j ].vertexIndex[0])
					{
						finalEdges[ i + 1 ] = meshEdges[ j ];
						found = true;
					}
					else if( lastEdge.vertexIndex[1] == meshEdges[ j ].vertexIndex[1] )
					{
						finalEdges[ i + 1 ] = meshEdges[j].Reversed;
						found = true;
					}

					if( found)
					{
						skip = j;
						i++;
						break;
					}
				}
			}
			if(!found)
			{
				break;
			}
		}
		return finalEdges;
	}

	/// <summary>
	/// Turns a polygon into a closed path. Each point after the first gets floor(edge length /
	/// segmentLength) segments, with a minimum of 1; a non-positive segmentLength gives 1
	/// everywhere. Wrapping i to -1 makes a final pass that stores the closing edge's count on
	/// path[0] and then stops. Example: segmentLength 1, length 3.5 → 3 segments; length 0.4 → 0 →
	/// 1.
	/// </summary>
	public static List<PathPoint> PathForPolygon( IList<Vector3> polygon, float segmentLength)
	{
		List<PathPoint>		path = new List<PathPoint>( polygon.Count );
		Vector3				prevPoint = new Vector3( polygon[0].x, polygon[0].y, polygon[0].z);
		Vector3				nextPoint = Vector3.zero;
		float diagonalSegmentLength = segmentLength <= 0 ? segmentLength : Mathf.Sqrt(segmentLength * segmentLength * 2);
		PathPoint		firstPoint = new PathPoint( prevPoint, 1 );
		path.Add( firstPoint );
		for( int i = 1; i < polygon.Count; i++ )
		{
			nextPoint.Set( polygon[ i ].x, polygon[ i ].y, polygon[ i ].z);
			Vector3			diff = nextPoint - prevPoint;
			// True only when both the X and Z differences are below float.Epsilon; such edges are
			// divided by √2·segmentLength instead.
			bool			diagonal = Mathf.Abs( diff.x ) < float.Epsilon && Mathf.Abs(diff.z) < float.Epsilon;
			int				subSegmentsCount = segmentLength > 0 ? Mathf.FloorToInt( diff.magnitude / (diagonal ? diagonalSegmentLength : segmentLength) ) : 1;
			if( subSegmentsCount == 0 )
			{
				subSegmentsCount = 1;
			}
			if( i == 0 )
			{
				firstPoint = path[ 0 ];
				firstPoint.segmentsCount = subSegmentsCount;
				path[ 0 ] = firstPoint;
				break;
			}
			PathPoint		np = new PathPoint( nextPoint, subSegmentsCount );
			path.Add( np );
			prevPoint = nextPoint;
			if( i == polygon.Count - 1)
			{
				i = -1;
			}
		}

		return path;
	}

	/// <summary>
	/// Flattens the path with Utils.v2Fromv3 and splits each edge into its segmentsCount equal
	/// steps. A start point is added only if it differs from the last point stored. For a closed
	/// path, the closing edge is added using path[0]'s count, so the first point appears again at
	/// the end. Example: open path A,B with count 2 → A, midpoint, B.
	/// </summary>
	public static List<Vector2> BuildPathForPathPoints(List<PathPoint> path, bool closed)
	{
		List<Vector2>	pathV2 = new List<Vector2>();
		Vector2			prevPoint = Utils.v2Fromv3( path[ 0 ].point );
		for( int i = 1; i < path.Count; i++ )
		{
			Vector2			currentPoint = Utils.v2Fromv3( path[i].point );
			int				subSegmentsCount = path[i].segmentsCount;
			Vector2			step = ( currentPoint - prevPoint )/(float)subSegmentsCount;
			if( pathV2.Count == 0 || pathV2[pathV2.Count -1] != prevPoint )
			{
				pathV2.Add( prevPoint );
			}
			for( int j = 1; j <=  subSegmentsCount; j++ )
			{
				Vector2			np = prevPoint + step * j;
				pathV2.Add( np );
			}

			if(i == 0 )
			{
				break;
			}
			if( closed && (i == (path.Count - 1))  )
			{
				i = -1;
			}
			prevPoint = currentPoint;
		}
		return pathV2;
	}

	/// <summary>
	/// Locates one segment by its local index within its wall, its index in generatedParts and the
	/// wall's ordinal among walls. SegmentIndexUnderPoint returns all -1 when no wall matches.
	/// </summary>
	public struct SegmentIndex
	{
		public int			segmentIndex;
		public int			partIndex;
		public int			edgeIndex;

		public SegmentIndex(int segmentIndex, int partIndex, int edgeIndex)
		{
			this.segmentIndex = segmentIndex;
			this.partIndex = partIndex;
			this.edgeIndex = edgeIndex;
		}

		public bool			isInvalid
		{
			get
			{
				return partIndex < 0 || segmentIndex < 0 || edgeIndex < 0;
			}
		}
	}

	/// <summary>
	/// Half-open range [startIndex, startIndex+length) of local segment indices on one wall,
	/// carrying the part and edge indices of its first segment.
	/// </summary>
	public struct SegmentsRange
	{
		private int m_startIndex;
		private int m_length;
		private SegmentIndex		m_firstSegment;

		public SegmentsRange(SegmentIndex firstSegment, int length)
		{
			this.m_firstSegment = firstSegment;
			this.m_startIndex = firstSegment.segmentIndex;
			this.m_length = length;
		}

		public int endSegmentIndex { get { return m_startIndex + m_length; } }

		/// <summary>
		/// Only the start moves, so the end moves with it and Length is unchanged.
		/// </summary>
		public void		MoveRange(int distance)
		{
			m_startIndex += distance;
		}

		public int				startIndex { get { return m_startIndex; } }
		/// <summary>
		/// A negative start is read as 0, and clampedLength shrinks to match. Example: start -2,
		/// length 5 → end 3, clamped start 0, clamped length 3.
		/// </summary>
		public int				clampedStartIndex { get { return (m_startIndex < 0) ? 0 : m_startIndex; } }
		public int				partIndex { get { return m_firstSegment.partIndex; } set { m_firstSegment.partIndex = value; } }
		public int				clampedLength { get { return endSegmentIndex - clampedStartIndex; } }
		public int				Length { get { return endSegmentIndex - startIndex; } }
		public int				edgeIndex { get { return m_firstSegment.edgeIndex; } set { m_firstSegment.edgeIndex = value; } }
	}
}
