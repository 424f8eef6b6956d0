/*
 * Implements a debugging tool that lets the user pick two points and see the human-route path
 * between them. While the tool is active, two stencil cursors are shown. The "From" cursor follows
 * the mouse in UpdateCursor. The "To" cursor follows it in Update until a path exists. The first
 * left click is accepted only inside a terminal room, and it reveals "To" and starts the tool. A
 * later left click runs one path query through the human route, and OnDrawGizmos draws the stored
 * nodes as arrows. A right click clears the path and hides "To", then either cancels or finishes
 * the tool.
 */
using System.Collections.Generic;
using ExtensionMethods;
using UnityEngine;
using DrateLix.ComponentModel;
using Pathfinding;
using TrafficSystem;
using DrateLix.Utilities;

namespace DrateLix.Builders.Terminals
{
    public class NavMeshTool : Tool
    {
        TerminalBuilder m_builder;

        /// <summary>
        /// Stencil cursors created in ShowStencil on activation and destroyed in HideStencil; their
        /// positions are the query endpoints.
        /// </summary>
        private Corner from;
        private Corner to;
        protected UIController m_uiController;
        private RouteHumans m_routeHumans;

        /// <summary>
        /// Result of the last FindPath call; null means no query has been made since the last
        /// Reset, which also lets "To" keep following the mouse.
        /// </summary>
        List<NodeInfo> m_path;

        private bool m_toolTipShowed = false;

        public NavMeshTool(TerminalBuilder builder)
        {
            m_builder = builder;

            m_uiController = DependencyResolver.Get<UIController>();
        }

        public override void Start(IInputManager manager)
        {
            base.Start(manager);
            // The human route is looked up at Start rather than in the constructor, so FindPath
            // depends on Start having run first.
            m_routeHumans = DependencyResolver.Get<RoutesManager>().Get(Route.Type.Human) as RouteHumans;
        }

        public override void Finish()
        {
            base.Finish();
        }

        public override void Cancel()
        {
            base.Cancel();
            (m_inputManager as InputManager).ActivateDefaultTool();
        }

        public override void Activate(IInputManager manager)
        {
            // Guards against activating twice, which would subscribe the floor event again and
            // create a second pair of stencils.
            if (isActive)
                return;

            TerminalBuilderSetup.ActiveFloorHasChangedEvent += ActiveFloorHasChangedEvent;

            //Activate
            base.Activate(manager);

            ShowStencil(worldPosition);
        }

        public override void Deactivate()
        {
            if (isActive == false)
                return;

            //Deactivate
            base.Deactivate();
            
            TerminalBuilderSetup.ActiveFloorHasChangedEvent -= ActiveFloorHasChangedEvent;
            
            HideStencil();
        }

        private void ActiveFloorHasChangedEvent(int floor)
        {
            
        }

        public override InputPhase CheckInput()
        {
            // A right click first clears any path, then ends the tool in one of two ways: before a
            // start it cancels (returning to the default tool), after a start it finishes.
            if (m_inputManager.GetMouseButtonDown(1)) //< for right mouse button
            {
                Reset();
                if (!started)
                    return InputPhase.ShouldCancel;
                else
                    return InputPhase.ShouldFinish;
            }

            if (m_inputManager.GetMouseButtonDown(0))
            {
                // The first left click only starts the tool when the cursor is inside a room; on
                // an invalid spot nothing happens and the tooltip from UpdateCursor already shows
                // the reason.
                if (!started)
                {
                    var errorResult = IsStartPositionValid();
                    if (!errorResult.error)
                    {
                        to.gameObject.activeSelf = true;
                        return InputPhase.CanStart;
                    }
                }
                else
                {
                    // Once a path exists, further clicks do nothing until a right click resets it.
                    if (m_path == null)
                    {
                        FindPath();
                    }
                }
            }

            return InputPhase.NoInput;
        }

        public override bool useGridSnapping
        {
            get { return false; }
        }

        /// <summary>
        /// Returns an error unless worldPosition, projected to 2D, lies inside the zone shape of at
        /// least one room from the builder; the loop keeps scanning after a hit, so the cost grows
        /// with the room count.
        /// </summary>
        private ErrorResult IsStartPositionValid()
        {
            bool inTerminal = false;
            foreach (var room in m_builder.GetAllRooms())
            {
                if (room.zone.shape.ContainsPoint(worldPosition.ToV2()))
                    inTerminal = true;
            }
            
            if (!inTerminal)
                return new ErrorResult(true, LocalizationManager.GetLocalized("NOT_IN_A_TERMINAL_ZONE_ERROR"));

            return ErrorResult.NoError;
        }

        public override void UpdateCursor(bool isOverUI)
        {
            base.UpdateCursor(isOverUI);
            // "From" tracks the mouse on every cursor update, and its validity drives the tooltip
            // shown or hidden below.
            from.position = worldPosition;

            var errorResult = IsStartPositionValid();
            if (!errorResult.error)
                Available();
            else
                Unavailable(errorResult);
        }

        public override void Update(bool isOverUI)
        {
            base.Update(isOverUI);

            if (isOverUI)
                return;

            // "To" stops following the mouse once a path has been found, which keeps the drawn
            // arrows attached to the queried endpoint.
            if (m_path == null)
                to.position = worldPosition;
        }

        private void FindPath()
        {
            // Queries between the current cursor positions with the Passenger node mask, using a
            // fresh Seeker for each request.
            var info = PathInfo.Create(from.position, to.position, true, PathNode.Mask.Passenger);
            m_path = m_routeHumans.GetPath(info, Seeker.Create());
        }

        private void Reset()
        {
            m_path = null;
            to.gameObject.activeSelf = false;
        }

        private void Available()
        {
            HideToolTip();
        }

        private void Unavailable(ErrorResult errorResult)
        {
            ShowToolTip(errorResult);
        }

        private void ShowToolTip(ErrorResult errorResult)
        {
            // The error tooltip is shown only when the pointer is off the UI; otherwise any shown
            // tooltip is hidden.
            if (InputManager.IsOverUI() == false)
            {
                m_toolTipShowed = true;
                m_uiController.ShowToolTip(errorResult.errorDescription, 0f);
                return;
            }

            HideToolTip();
        }

        private void HideToolTip()
        {
            // The flag keeps HideToolTip from calling the UI controller when this tool has no
            // tooltip showing.
            if (m_toolTipShowed == true)
            {
                m_toolTipShowed = false;
                m_uiController.HideToolTip();
            }
        }

        private void ShowStencil(Vector3 position)
        {
            var propertyBlock = new MaterialPropertyBlock();
            // Each stencil gets its own property block so the two cursors are coloured differently
            // through the same renderer.
            propertyBlock.SetColor("_Color", new Color(0.29f, 0.67f, 0.74f));
            
            var propertyBlock2 = new MaterialPropertyBlock();
            propertyBlock2.SetColor("_Color", new Color(0.57f, 0.39f, 0.74f));

            from = m_builder.contentProvider.editingToolCursor.Create("From", null, position);
            from.gameObject.GetComponent<DrateLix.ComponentModel.MeshRenderer>().items[0].propertyBlock = propertyBlock;

            to = m_builder.contentProvider.editingToolCursor.Create("To", null, position);
            to.gameObject.GetComponent<DrateLix.ComponentModel.MeshRenderer>().items[0].propertyBlock = propertyBlock2;
        }

        private void HideStencil()
        {
            // Requires ShowStencil to have run; Deactivate only calls this while active, which
            // Activate has already paired with ShowStencil.
            from.Destroy(true);
            to.Destroy(true);

            from = null;
            to = null;
        }

        public override void OnDrawGizmos()
        {
            base.OnDrawGizmos();

            if (m_path != null)
            {
                // Draws one arrow per consecutive node pair, so a path of N nodes gives N-1
                // arrows, and a path with fewer than two nodes draws nothing.
                for (int i = 0; i < m_path.Count - 1; ++i)
                {
                    var p0 = m_path[i];
                    var p1 = m_path[(i + 1) % m_path.Count];

                    DrawArrow.Solid(p0.position, p1.position - p0.position, new Color(0.3f, 0.3f, 1f), Color.blue, 1f, 20f);
                }
            }
        }
    }
}
