/*
 * Draws an outline around a roof by extruding a small square profile along the roof polygon,
 * offset by -0.5 and lifted to floor height. Awake caches the filter and renderer. The renderer is
 * exposed so TerminalRoof can show and hide it together with the roof. UpdateMesh replaces the
 * mesh on each call, and OnDestroy frees the current one.
 */
using DrateLix.ComponentModel;
using UnityEngine;

using MeshFilter = DrateLix.ComponentModel.MeshFilter;
using MeshRenderer = DrateLix.ComponentModel.MeshRenderer;

namespace DrateLix.Builders.Terminals
{
    [System.Serializable]
    public class TerminalRoofContour : ContentComponent<TerminalRoofContourContent>
    {
        public Shape shape;
        public Terminal terminal;
        public int floor;

        // components
        private MeshFilter m_meshFilter;

        private MeshRenderer m_meshRenderer;
        public MeshRenderer meshRenderer => m_meshRenderer;

        private Extruder m_extruder = new();

        private static float m_width = 2f;

        private static readonly ExtrudeShape m_foundationExtrudeShape = new()
        {
            vertices = new ExtrudeShape.Vertex[]
            {
                new(new Vector2(-0.5f * m_width, 0f), Vector3.up, 1, 1),
                new(new Vector2(-0.5f * m_width, m_width), Vector3.up, 1, 1),
                new(new Vector2(0.5f * m_width, m_width), Vector3.up, 1, 1),
                new(new Vector2(0.5f * m_width, 0), Vector3.up, 1, 1),
                new(new Vector2(-0.5f * m_width, 0), Vector3.up, 1, 1),
            }
        };

        public TerminalRoofContour(TerminalRoofContourContent content, int floor, Terminal terminal) : base(content)
        {
            this.terminal = terminal;
            this.floor = floor;
        }

        public override void Awake()
        {
            base.Awake();

            // components
            m_meshFilter = gameObject.GetComponent<MeshFilter>();
            m_meshRenderer = gameObject.GetComponent<MeshRenderer>();
        }

        public override void OnDestroy()
        {
            base.OnDestroy();

            UnityEngine.Object.Destroy(m_meshFilter.mesh);
        }


        public void UpdateMesh(Shape shape)
        {
            this.shape = shape;

            // The outline needs a polygon, so with fewer than three points the previous mesh is
            // kept.
            if (shape.mutablePoints.Count < 3)
                return;
            
            // If the offset gives no shape, the previous mesh is kept as well.
            var offsetShape = shape.Offset(-0.5f);
            if (offsetShape == null)
                return;
            
            // The profile is a 1 by 1 square spanning x from -1 to 0 and y from 0 to 1.
            Extruder.ExtrusionShape extrudeShape = new Extruder.ExtrusionShape(new[]
            {
                new Vector2(-1f, 0),
                new Vector2(-1f, 1),
                new Vector2(0, 1),
                Vector2.zero,
            }, true, true);

            // Each 2D point becomes a 3D point at floor height, with 2D y mapped to world z. For
            // example, (3, 4) becomes (3, floorHeight, 4).
            var path = Extruder.PathForPolygon(offsetShape.mutablePoints.ConvertAll<Vector3>(x => new Vector3(x.x, terminal.contentProvider.floorHeight, x.y)), -1);

            Extruder extruder = new Extruder();

            // Corner joints keep sharp corners where the path turns.
            var floorExtrudeData = extruder.ExtrudeShapeAlongPath(extrudeShape, path, true, Extruder.JointStyle.Corner);
            // Each update replaces the mesh with a newly generated one and frees the previous one.
            UnityEngine.Object.Destroy(m_meshFilter.mesh);
            m_meshFilter.mesh = floorExtrudeData.generatedMesh;

        }
    }
}
