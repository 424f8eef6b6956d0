/*
 * Draws a terminal's ground as a flat mesh built from a shape offset by 0.75. Awake caches the
 * mesh filter, renderer and render-queue setter from the same object. Start gives the first
 * renderer item a new property block. UpdateMesh rebuilds the mesh, or hides the object when the
 * offset gives no shape, and OnDestroy frees the mesh. Awake must run before UpdateMesh or
 * renderQueueOffset, because both use the cached components.
 */
using System.Linq;
using DrateLix.ComponentModel;
using UnityEngine;

using MeshFilter = DrateLix.ComponentModel.MeshFilter;
using MeshRenderer = DrateLix.ComponentModel.MeshRenderer;

namespace DrateLix.Builders.Terminals
{
    [System.Serializable]
    public class TerminalGround : ContentComponent<TerminalGroundContent>
    {
        public Shape shape;
        public Terminal terminal;

        // components
        private MeshFilter m_meshFilter;
        private MeshRenderer m_meshRenderer;
        private RenderQueueSetter m_renderQueueSetter;

        /// <summary>
        /// Write-only: the value goes straight to the render-queue setter.
        /// </summary>
        public int renderQueueOffset
        {
            set => m_renderQueueSetter.renderQueue = value;
        }

        // constructor
        public TerminalGround(TerminalGroundContent content, Terminal terminal) : base(content)
        {
            this.terminal = terminal;
        }

        // methods
        public override void Awake()
        {
            base.Awake();

            // components
            m_meshFilter     = gameObject.GetComponent<MeshFilter>();
            m_meshRenderer   = gameObject.GetComponent<MeshRenderer>();
            m_renderQueueSetter = gameObject.GetComponent<RenderQueueSetter>();
        }

        public override void Start()
        {
            base.Start();

            m_meshRenderer.items[0].propertyBlock = new MaterialPropertyBlock();
        }

        public override void OnDestroy()
        {
            base.OnDestroy();

            UnityEngine.Object.Destroy(m_meshFilter.mesh);
        }

        public void UpdateMesh(Shape shape)
        {
            this.shape = shape;

            // With fewer than two points the shape is still stored, but the mesh and the active
            // state are left as they were.
            if(shape.mutablePoints.Count < 2)
                return;

            var offsetShape = shape.Offset(0.75f);
            if(offsetShape != null)
            {
                var offsetY = 0.0f;
                // A closed outline repeats its first point at the end, and that copy is dropped.
                // For example, 5 points with last equal to first become the first 4.
                var points = offsetShape.mutablePoints.First() == offsetShape.mutablePoints.Last() ? offsetShape.mutablePoints.GetRange(0, offsetShape.mutablePoints.Count - 1) : offsetShape.mutablePoints;
                // offsetY is 0, so the mesh sits at the object's local position.
                MeshUtils.Generate(m_meshFilter.mesh, points, transform.localPosition + new Vector3(0, offsetY, 0));
                gameObject.SetActive(true);
            }
            else
            {
				// The offset failed, so the ground is hidden until a later update succeeds.
				gameObject.SetActive(false);
            }
        }

        public override void Update()
        {
            base.Update();
        }
    }
}
