/*
 * Stores a shape split into pieces, each a polygon with an ordered ring of edge references into
 * the edge list of the markup data. An edge reference serializes only an edge id and a direction
 * flag. The edge object itself is looked up again by id through Awake, so the markup data must
 * hold the edges before pieces resolve them. Each piece also keeps the ids of neighbouring
 * polygons, collected from the polygon ids listed on its edges.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using Geometry;

public class ShapeMarkup : MonoBehaviour
{
    /// <summary>
    /// The edge object is not serialized, so after loading it is null until Awake resolves it from
    /// the id.
    /// </summary>
    [Serializable]
    public class EdgeRef
    {
        public int                          edgeId;
        public bool                         reversed;
        [NonSerialized]
        public ShapeEasyMarkupTool.PolyEdge edge;

        public EdgeRef(ShapeEasyMarkupTool.PolyEdge edge, bool reversed)
        {
            this.edgeId     = edge.edgeId;
            this.reversed   = reversed;
            this.edge     = edge;
        }

        public void Awake(ShapeMarkup shapeMarkup)
        {
            // FindEdgeById is private to ShapeMarkup but reachable here because this class is
            // nested inside it. A missing id leaves edge null and only logs.
            edge = shapeMarkup.FindEdgeById(edgeId);
            if (edge == null)
                Debug.Log($"Edge with id - {edgeId} not found");
        }
    }

    [Serializable]
    public class ShapePiece
    {
        [SerializeField]
        private     int                             m_polygonId;
        [SerializeField]
        private     string                          m_settingsId;
        [SerializeField]
        private     bool                            m_availableOnNewGame;
        public      List<EdgeRef>                   edges;
        public      List<DrateLix.Structures.SerializableVector3>  polygon;
        [SerializeField]
        private List<int> m_neighbourIds;

        public      int                             polygonId   
        { 
            get => m_polygonId; 
            private set => m_polygonId = value; 
        }

        public      string                          settingsId  
        { 
            get => m_settingsId; 
        }

        public      bool                            availableOnNewGame
        {
            get => m_availableOnNewGame;
        }

        public      IReadOnlyList<int>              neighboursIds { get => m_neighbourIds; }

        /// <summary>
        /// Edges are expected in ring order; each edge's direction is judged against the edge after
        /// it, and the last edge against the first.
        /// </summary>
        public ShapePiece(ShapeMarkup shapeMarkup, int polygonId, List<DrateLix.Structures.SerializableVector3> polygon, List<ShapeEasyMarkupTool.PolyEdge> edges, Color highlightColor)
        {
            this.polygonId      = polygonId;
            this.polygon        = polygon; 

            this.edges          = new List<EdgeRef>(edges.Count);
            for (int i = 0; i < edges.Count; i++)
            {
                bool reversed = false;
                ShapeEasyMarkupTool.PolyEdge edge = edges[i];
                ShapeEasyMarkupTool.PolyEdge nextEdge = edges[(i + 1) % edges.Count];
                
                // If the edge's p1 is shared with the next edge, the ring passes through this edge
                // from p2 to p1, so it is marked reversed. For example, A(p1=1, p2=0) followed by
                // B(p1=1, p2=2) marks A reversed.
                if (edge.p1Index == nextEdge.p1Index || edge.p1Index == nextEdge.p2Index)
                {
                    reversed = true;
                }

                this.edges.Add(new EdgeRef(edge, reversed));
            }

            // This also re-resolves every edge by id from the markup data, replacing the objects
            // passed in, so the edges must already be in that data.
            GatherNeighboursId(shapeMarkup);
        }

        public void Awake(ShapeMarkup shapeMarkup)
        {
            foreach(var edgeRef in edges)
            {
                edgeRef.Awake(shapeMarkup);
            }
        }

        void InitNeighbours(ShapeMarkup shapeMarkup)
        {
        }

        List<ShapePiece> GatherNeighbours(ShapeMarkup shapeMarkup)
        {
            List<int> exploredPolygons = new List<int>();
            List<ShapePiece> neighbourPolygons = new List<ShapePiece>();
            // Seeding the explored list with this piece's id keeps the piece out of its own result
            // and keeps duplicates out. Ids with no matching piece are marked explored but not
            // returned.
            exploredPolygons.Add(polygonId);
            foreach (EdgeRef edgeRef in edges)
            {

                foreach (var id in edgeRef.edge.polygons)
                {
                    if (!exploredPolygons.Contains(id))
                    {
                        exploredPolygons.Add(id);
                        if (shapeMarkup.GetPieceWithId(id) != null)
                            neighbourPolygons.Add(shapeMarkup.GetPieceWithId(id));
                    }
                }
            }
            return neighbourPolygons;
        }

        public void GatherNeighboursId(ShapeMarkup shapeMarkup)
        {
            // The list is rebuilt from scratch. Unlike GatherNeighbours, it keeps ids even when no
            // piece with that id exists. Edges listing polygons {3,5} and {3,7} on piece 3 give
            // [5,7].
            m_neighbourIds = new List<int>();
            foreach (EdgeRef edgeRef in edges)
            {
                edgeRef.Awake(shapeMarkup);
                foreach (var id in edgeRef.edge.polygons)
                {
                    if (id != m_polygonId && !m_neighbourIds.Contains(id))
                    {
                        m_neighbourIds.Add(id);
                    }
                }
            }
        }

        public void SplitEdge(ShapeEasyMarkupTool.PolyEdge edge, ShapeEasyMarkupTool.PolyEdge newEdge)
        {
            // A piece that does not use the split edge is left unchanged.
            var edgeRef = edges.FirstOrDefault(e => e.edgeId == edge.edgeId);
            if (edgeRef == null)
                return;
            var index = edges.IndexOf(edgeRef);
            // The new edge goes right after the original in the ring and takes its reversed flag.
            edges.Insert(index + 1, new EdgeRef(newEdge, edgeRef.reversed));
        }

        public void AddNeighbour(ShapePiece neighbour)
        {
            // Appends even if the id is already listed; RemoveNeighbour drops only the first
            // matching id.
            m_neighbourIds.Add(neighbour.polygonId);
        }

        public void RemoveNeighbour(ShapePiece neighbour)
        {
            m_neighbourIds.Remove(neighbour.polygonId);
        }
    }

    [SerializeField]
    private     ShapeCreator                        m_shapeCreator;
    [SerializeField]
    private     List<ShapePiece>                    m_pieces;
    [SerializeField]
    private     ShapeEasyMarkupTool.MarkupData      m_markupData;
    public      List<ShapeEasyMarkupTool.PolylinePoint> newPolyline = null;

    public      ShapeCreator                        shapeCreator        { get => m_shapeCreator; }
    public      IReadOnlyList<ShapePiece>           pieces              { get => m_pieces; }
    public      ShapeEasyMarkupTool.MarkupData      markupData          { get => m_markupData; set => m_markupData = value; } 
    [NonSerialized]
    public      ShapeEasyMarkupTool.SelectionInfo   selectionInfo;
    [NonSerialized]
    private     bool                                m_inited;

    public      bool                                renderObject        { get; set; }

    public      ShapePiece                          GetPieceWithId(int id)
    {
        // Linear search that returns null when no piece has the id.
        return m_pieces.FirstOrDefault(shapePiece => shapePiece.polygonId == id);
    }

    private     ShapeEasyMarkupTool.PolyEdge       FindEdgeById(int edgeId)
    {
        return m_markupData.edges.FirstOrDefault(edge => edge.edgeId == edgeId);
    }

    public void GatherNeighboursForPieceWithId(int pieceId)
    {
        var piece = GetPieceWithId(pieceId);
        // An unknown id does nothing.
        piece?.GatherNeighboursId(this);
    }
}
