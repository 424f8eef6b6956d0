/*
 * Renders a terminal roof as a mesh at floor height. A roof built with a contour also shows or
 * hides itself each frame, based on where the camera and input point. Awake creates the contour
 * child when asked to, caches components and turns off the stencil filler. UpdateMesh rebuilds the
 * roof and passes the shape on to the contour. The static visible flag and roofStatusChanged event
 * are shared by all roofs, so the roof updated last sets them.
 */
using System;
using System.Linq;
using UnityEngine;

using DrateLix.ComponentModel;
using ExtensionMethods;

using MeshFilter = DrateLix.ComponentModel.MeshFilter;
using MeshRenderer = DrateLix.ComponentModel.MeshRenderer;

namespace DrateLix.Builders.Terminals
{
    [System.Serializable]
    public class TerminalRoof : ContentComponent<TerminalRoofContent>
    {
        public Shape shape;
        public TerminalRoofContour contour;
        
        // components
        private MeshFilter m_meshFilter;
        private MeshRenderer m_meshRenderer;
        private RenderQueueSetter m_renderQueueSetter;

        private int m_floorIndex;

        public Terminal terminal;
        private bool m_needContour;

        /// <summary>
        /// Shared by every roof: each constructor resets it to true, and each contoured roof's
        /// Update overwrites it.
        /// </summary>
        public static bool visible;
        /// <summary>
        /// Called with the new visibility only when a roof's renderer state actually flips.
        /// </summary>
        public static Action<bool> roofStatusChanged;

        public int renderQueue
        {
            set => m_renderQueueSetter.renderQueue = value;
        }

        public TerminalRoof(TerminalRoofContent content, int floor, Terminal terminal, bool needContour) : base(content)
        {
            m_floorIndex = floor;
            m_needContour = needContour;
            this.terminal = terminal;
            
            visible = true;
        }

        public override void OnDestroy()
        {
            base.OnDestroy();

            contour?.Destroy();
            
            UnityEngine.Object.Destroy(m_meshFilter.mesh);
        }

        public override void Awake()
        {
            base.Awake();
            
            // Only roofs created with needContour get a contour; the content names these "Roof"
            // and the others "RoofShadowFix". Without a contour, Update never changes visibility.
            if (m_needContour)
            {
                // content.contour must be set whenever needContour is true.
                contour = content.contour.Create(gameObject.transform, m_floorIndex, terminal);
            }

            // components
            m_meshFilter     = gameObject.GetComponent<MeshFilter>();
            m_meshRenderer   = gameObject.GetComponent<MeshRenderer>();
            m_renderQueueSetter = gameObject.GetComponent<RenderQueueSetter>();

            var stencilFiller = gameObject.GetComponent<ComponentModel.StencilFiller>();
            stencilFiller.enabled = false;
        }

        public void UpdateMesh(Shape shape)
        {
            this.shape = shape;
            
            // With fewer than two points the shape is stored, but neither the roof nor the contour
            // mesh is rebuilt.
            if (shape.mutablePoints.Count < 2)
                return;

            // Drops the repeated closing point, as TerminalGround does.
            var points = shape.mutablePoints.First() == shape.mutablePoints.Last() ? shape.mutablePoints.GetRange(0, shape.mutablePoints.Count - 1) : shape.mutablePoints;
            // The roof is placed 0.01 above the provider's floor height.
            MeshUtils.Generate(m_meshFilter.mesh, points, gameObject.transform.localPosition + new Vector3(0, terminal.contentProvider.floorHeight + 0.01f, 0));
            
            contour?.UpdateMesh(shape);
        }

        private enum RaycastDirection
        {
            Forward,
            Down,
        }

        /// <summary>
        /// Casts a ray from the active camera, either forward or straight down, onto the horizontal
        /// plane through the origin. It returns the hit point and the distance along the ray, or
        /// false when the ray does not meet the plane in front of the camera.
        /// </summary>
        private bool RaycastCamera(out Vector3 hit, out float distance, RaycastDirection direction)
        {
            hit = Vector3.zero;

            var floorPlane = new Plane(Vector3.up, Vector3.zero);
            
            Camera activeCamera = SHCamera.active;
            Ray ray = new Ray(activeCamera.transform.position, direction == RaycastDirection.Forward ? activeCamera.transform.forward : Vector3.down);
            Debug.DrawRay(ray.origin, ray.direction * 1000, Color.yellow);

            if (floorPlane.Raycast(ray, out distance))
            {
                hit = ray.GetPoint(distance);

                return true;
            }

            return false;
        }

        public override void Update()
        {
            base.Update();

            // Only contoured roofs run the visibility test.
            if (contour != null)
            {
                var input = terminal.builder.GetWorldInput();

                var stateChanged = false;
                var conditionsMet = false;

                // First test: the camera's forward ray reaches the ground inside the roof shape.
                conditionsMet =  RaycastCamera(out var hit1, out var distance, RaycastDirection.Forward) && shape.ContainsPoint(hit1.ToV2(), Geometry.PositionInPolygon.inPolygon);
                if (!conditionsMet)
                {
                    // Second test: the world input position lies inside the roof shape.
                    conditionsMet = shape.ContainsPoint(input.position.ToV2(), Geometry.PositionInPolygon.inPolygon);
                }

                if (!conditionsMet)
                {
                    // Third test: the input hits a wall closer than maxRaycastDistance.
                    if (terminal.builder.RaycastWall(input, out var wall, out var distanceToWall))
                    {
                        conditionsMet = distanceToWall < content.maxRaycastDistance;
                    }
                }

                // This inverts the result, so conditionsMet now means "show the roof". The roof
                // shows when no test passed or the forward ground distance is beyond the limit.
                // Example: looking inside the shape from 1500 away with the limit at 1200 shows
                // the roof; from 800 it is hidden.
                conditionsMet = !conditionsMet || distance > content.maxRaycastDistance;

                // The old state is compared before it is overwritten, so the event fires only on a
                // change.
                if (m_meshRenderer.enabled != conditionsMet)
                {
                    stateChanged = true;
                }
                
                m_meshRenderer.enabled = conditionsMet;
                // The contour is always shown or hidden together with its roof.
                contour.meshRenderer.enabled = conditionsMet;

                visible = conditionsMet;

                if (stateChanged)
                {
                    roofStatusChanged?.Invoke(conditionsMet);
                }
            }
        }
    }
}
