/*
 * Edits terminal outlines by dragging corners, adding corners by clicking on walls, and removing
 * corners with Ctrl-click. Activate colours the corners and collects blocker shapes from placed
 * objects and road obstacles into the builder. CheckInput decides when a drag starts and ends, and
 * Update moves the dragged corner to the snapped cursor position every frame while showing the
 * area-based price and live validation. On mouse release, Validate gates ApplyCornerPosition,
 * which issues an EditCommand through the command manager. Finish then calls ResetCornerPosition,
 * which moves the corner back to the stored start position; that is a no-op once the position has
 * been applied. Split and remove operations are also commands addressed by terminal, wall and
 * corner indices.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Classes.Core.Input.Binding;
using ExtensionMethods;
using Geometry;
using UnityEngine;
using DrateLix.Commands;
using DrateLix.Terminal.Commands;
using DrateLix.ComponentModel;
using DrateLix.Lenses;
using DrateLix.Roads;
using DrateLix.Utilities;
using DrateLix.Structures;

namespace DrateLix.Builders.Terminals
{
    public class TerminalBuilderEditingTool : Tool, ITopPanelTool
    {
        protected FinanceManager m_financeManager;
        protected CommandManager m_commandManager;
        protected UIController m_uiController;
        protected CursorManager m_cursorManager;

        protected TerminalBuilder m_builder;
        /// <summary>
        /// Corner being dragged, or null when no drag is in progress; most of Update, Validate and
        /// the price logic apply only while it is set.
        /// </summary>
        private Corner m_activeCorner;
        /// <summary>
        /// Position that ResetCornerPosition restores; ApplyCornerPosition overwrites it with the
        /// accepted position so a successful edit is kept.
        /// </summary>
        private Vector3 m_startCornerPosition;
        /// <summary>
        /// Stencil cursor that follows the snapped mouse position; it is created in Activate and
        /// destroyed in Deactivate.
        /// </summary>
        private Corner m_cursor;

        public Color m_highlightedCornerColor = new Color(0.48f, 1f, 0.8f);
        private Color m_nonEditableCornerColor = new Color(1f, 0.19f, 0.22f);
        private Color m_activeCornerColor = new Color(0f, 0.67f, 1f);

        /// <summary>
        /// Set by SplitWall so that the next CheckInput returns CanStart and the newly created
        /// corner is dragged immediately.
        /// </summary>
        private bool m_forceStart = false;
        /// <summary>
        /// True while Ctrl is held with no active corner, putting the tool in remove mode; Update
        /// skips snapping and dragging in this mode.
        /// </summary>
        private bool m_leftCtrl = false;

        /// <summary>
        /// Terminal area captured when a drag begins; GetAreaDiff measures growth against it.
        /// </summary>
        private float m_lastArea;

        private bool m_toolTipShowed = false;

        public TerminalBuilderEditingTool(TerminalBuilder builder)
        {
            m_builder = builder;
            m_financeManager = DependencyResolver.Get<FinanceManager>();
            m_commandManager = DependencyResolver.Get<CommandManager>();
            m_uiController = DependencyResolver.Get<UIController>();
            m_cursorManager = DependencyResolver.Get<CursorManager>();
        }

        /// <summary>
        /// Only a corner joining exactly two walls can be removed, because it can be replaced by
        /// one straight wall between its two neighbours. Any other count is rejected with the
        /// two-rooms error. Removal is also refused when it would leave any adjacent room with
        /// fewer than three corners, would break the angle limits at either neighbour, or when the
        /// replacing wall would cross a wall of the corner's first room.
        /// </summary>
        private bool CanRemoveCorner(Corner corner, out ErrorResult errorResult)
        {
            errorResult = ErrorResult.NoError;

            if (corner.wallByNeighbour.Count == 2)
            {
                var rooms = corner.wallByNeighbour.SelectMany(pair => pair.Value.rooms);
                if (rooms.Any(room => room.corners.Count <= 3))
                {
                    errorResult = new ErrorResult(true, BuilderErrors.CornerHasTwoRoomsError);
                    return false;
                }

                // Each neighbour is checked as if the removed corner were gone: CheckAngles
                // substitutes the other neighbour for it.
                if (CheckAngles(corner.neighbours[0], corner).error ||
                    CheckAngles(corner.neighbours[1], corner).error)
                {
                    errorResult = new ErrorResult(true, BuilderErrors.WrongAngleLimitAfterCornerRemoving);
                    return false;
                }

                var line = new Line(corner.neighbours[0].transform.position, corner.neighbours[1].transform.position);
                foreach (var wall in corner.rooms[0].walls)
                {
                    // Crossings within 0.1 of a wall's endpoint are ignored, since the replacing
                    // line meets existing walls at shared corners.
                    if (Geometry.Utils.CheckIntersections(line, wall.lineData.targetLine, out var intersection) &&
                        Vector3.Distance(intersection, wall.lineData.targetLine.p0) >= 0.1f &&
                        Vector3.Distance(intersection, wall.lineData.targetLine.p1) >= 0.1f)
                    {
                        errorResult = new ErrorResult(true, BuilderErrors.NewWallWillBeIntersectedWithOthersAfterCornerRemoving);
                        return false;
                    }
                }
            }
            else
            {
                errorResult = new ErrorResult(true, BuilderErrors.CornerHasTwoRoomsError);
                return false;
            }

            return true;
        }

        public override InputPhase CheckInput()
        {
            if (m_inputManager.GetMouseButtonDown(1)) //< for right mouse button
            {
                if (started)
                    return InputPhase.ShouldFinish;

                return InputPhase.ShouldCancel;
            }

            // Checked before any mouse handling so the corner created by SplitWall starts its drag
            // on the very next input check.
            if (m_forceStart)
            {
                m_forceStart = false;
                return InputPhase.CanStart;
            }

            var corner = TrySnapToCorner(worldPosition);

            // Ctrl is ignored while a corner is being dragged, so holding it mid-drag cannot
            // switch to removal.
            m_leftCtrl = m_activeCorner == null && m_inputManager.GetKey(KeyActions.Ctrl);
            var removeResult = ErrorResult.NoError;
            // CanRemoveCorner runs only when Ctrl is held over a corner; otherwise removeResult
            // stays NoError, and ShowToolTip ignores a non-error result.
            var canRemove = m_leftCtrl && corner != null && CanRemoveCorner(corner, out removeResult);
            if (corner != null)
                ShowToolTip(removeResult);
            else
                HideToolTip();

            m_cursorManager.ActivateCursor(canRemove ? Global.TerminalEditingToolRemoveCornerIndex : Global.TerminalEditingToolCursorIndex);

            if (m_inputManager.GetMouseButtonDown(0) && !started)
            {
                if (m_leftCtrl)
                {
                    if(canRemove == true)
                        RemoveCorner(corner);
                }
                else
                {
                    // A click away from any corner sets m_activeCorner to null, and the tool then
                    // stays unstarted.
                    m_activeCorner = corner;
                    m_activeCorner?.SetColor(m_activeCornerColor);
                    if (m_activeCorner != null)
                    {
                        // ShowPrice records the terminal area before any movement, so cost is
                        // charged only for growth relative to this moment.
                        ShowPrice();

                        //Store start corner position
                        m_startCornerPosition = m_activeCorner.position;
                        //Signals tool that we can start editing corner
                        return InputPhase.CanStart;
                    }
                }
            }

            // On release the edit is applied only if Validate passes; in either case the tool
            // finishes, and Finish then resets colours and the corner.
            if (m_inputManager.GetMouseButtonUp(0) && m_started)
            {
                var errorResult = Validate();
                if (!errorResult.error)
                    ApplyCornerPosition();
                
                ShowToolTip(errorResult);
                SetColorForCornerRooms(m_activeCorner, errorResult.error ? Color.white : Color.red);
                
                return InputPhase.ShouldFinish;
            }

            return InputPhase.NoInput;
        }

        public override bool useGridSnapping
        {
            get { return true; }
        }

        /// <summary>
        /// Captures the baseline area and shows the price helper with zero area and zero cost until
        /// the corner moves.
        /// </summary>
        private void ShowPrice()
        {
            m_lastArea = m_activeCorner.terminal.shape.area;
            m_uiController.augmentationHelper.gameObject.SetActive(true);
            m_uiController.augmentationHelper.UpdateFor(Input.mousePosition, 0, 0, true);
        }

        private void HidePrice()
        {
            m_uiController.augmentationHelper.gameObject.SetActive(false);
        }

        /// <summary>
        /// Shrinking is free: with a baseline of 400 and a current area of 460 the result is 60,
        /// while a current area of 380 gives 0.
        /// </summary>
        private float GetAreaDiff()
        {
            return Mathf.Max(0, m_activeCorner.terminal.shape.area - m_lastArea);
        }

        private float GetCost()
        {
            // With 60 extra area units and a square cost of 10, the cost is 600.
            return GetAreaDiff() * m_builder.GetSquareCost();
        }

        //Fires when user click tool button again
        public override void Finish()
        {
            base.Finish();
            if (m_activeCorner != null)
                SetColorForCornerRooms(m_activeCorner, Color.white);
            ResetCornerPosition();
        }

        /// <summary>
        /// Returns null when nothing is snapped, when the snapped object is not a Corner, or when
        /// any wall at the corner has holes, which makes such corners impossible to drag or remove.
        /// </summary>
        private Corner TrySnapToCorner(Vector3 position)
        {
            var info = m_builder.SnapToNearest(Corner.kSnappingTypeId, null, position);
            var corner = info is { isSnapped: true } ? info.snappedObject as Corner : null;
            if (CheckIfCornerWallsHaveHoles(corner)) return null;
            return corner;
        }

        private bool CheckIfCornerWallsHaveHoles(Corner corner)
        {
            if (corner == null) return false;
            foreach (var wall in corner.walls)
            {
                if (wall.holesAmount > 0) return true;
            }
            return false;
        }

        /// <summary>
        /// Restores the drag start position and the highlight colour. If the terminal reports that
        /// the walls at this corner can be merged, it then removes the corner through a command.
        /// Finally it clears the drag and hides the price.
        /// </summary>
        private void ResetCornerPosition()
        {
            if (m_activeCorner != null)
            {
                m_activeCorner.position = m_startCornerPosition;
                m_activeCorner.SetColor(m_highlightedCornerColor);
                
                if (m_activeCorner.terminal.IsPossibleToUnionWallsOnCorner(m_activeCorner))
                    RemoveCorner(m_activeCorner);
                
                m_activeCorner = null;
                
                HidePrice();
            }
        }

        public override void Activate(IInputManager manager)
        {
            if (isActive) return;
            base.Activate(manager);

            // The road builder's extra layers and the spacing lens stay visible while the tool is
            // active; Deactivate turns both off.
            var roadBuilder = DependencyResolver.Get<NewRoadBuilderManager>();
            roadBuilder.ShowAdditionalLayers(true);

            LenseManager.Activate<SpacingAreaLense>(x => x.SetupForRoadAreas());

            m_cursor = m_builder.stencilContentProvider.editingToolCursor.Create("EditingCursor", null, worldPosition);
            m_cursorManager.ActivateCursor(Global.TerminalEditingToolCursorIndex);

            m_uiController.ShowTerminalConstructionHelper(true);
            TerminalBuilderSetup.ActiveFloorHasChangedEvent += ActiveFloorHasChangedEvent;

            //Highlight all corners
            try
            {
                // Corners whose walls have holes are coloured as non-editable, matching the rule
                // in TrySnapToCorner.
                foreach (var corner in m_builder.terminals.SelectMany(terminal => terminal.corners))
                {
                    corner.SetColor(CheckIfCornerWallsHaveHoles(corner) ? m_nonEditableCornerColor : m_highlightedCornerColor);
                }
            }
            catch (Exception)
            {
                Debug.LogError("TerminalBuilderEditingTool error in step 1");
            }

            // Each collection step below has its own try/catch, so a failure logs and the later
            // steps still run with whatever blockers were gathered so far.
            var blockers = new List<Blocker>();

            try
            {
                var constructionManager = DependencyResolver.Get<ConstructionManager>();
                if (constructionManager != null && constructionManager.m_objects != null)
                {
                    foreach (var p in constructionManager.m_objects)
                    {
                        var gameObj = p as GameObjectInfo;
                        if (gameObj == null)                        
                            continue;

                        var shaped = gameObj.GetComponent<IShapedObject>();
                        if (shaped == null)                        
                            continue;

                        // Only the road-layer shape of a placed object counts as a blocker, tagged
                        // with the object's placement destination so that
                        // CheckIntersectionWithBlockers can filter it.
                        var shape = shaped.GetShape(ShapeLayer.Road, false);
                        if (shape != null)                        
                            blockers.Add(new Blocker(shape, gameObj.placementDestination));                        
                    }
                }
            }
            catch (Exception)
            {
                Debug.LogError("TerminalBuilderEditingTool error in step 2");
            }

            try
            {
                if (roadBuilder != null)
                {
                    var roadBuilderObstacles = roadBuilder.GetObstacles();
                    foreach (var o in roadBuilderObstacles)
                    {
                        var shape = o.GetShape();
                        if (shape != null)                        
                            blockers.Add(new Blocker(shape, GameObjectInfo.PlacementDestination.apron));
                    }
                }
            }
            catch (Exception)
            {
                Debug.LogError("TerminalBuilderEditingTool error in step 3");
            }

            // Published on the builder for CheckIntersectionWithBlockers; Deactivate clears it
            // back to null.
            m_builder.blockerObjects = blockers;
        }
        
        public override void Deactivate()
        {
            if (isActive == false)
                return;
            
            base.Deactivate();
            
            LenseManager.Deactivate<SpacingAreaLense>();
            
            var roadBuilder = DependencyResolver.Get<NewRoadBuilderManager>();
            roadBuilder.ShowAdditionalLayers(false);
            
            // The cursor is destroyed before ResetCornerPosition so that an unfinished drag is
            // rolled back as the tool closes.
            m_cursor.Destroy(true);
            ResetCornerPosition();
            m_uiController.augmentationHelper.gameObject.SetActive(false);
            
            if(m_activeCorner != null)
                SetColorForCornerRooms(m_activeCorner, Color.white);
            
            m_activeCorner = null;
            
            HidePrice();

            m_cursorManager.ActivateDefaultCursor();

            m_builder.blockerObjects = null;

            // Resets every corner of every terminal to white, undoing the highlight colours set in
            // Activate.
            foreach (var terminal in m_builder.terminals)
            {
                foreach (var corner in terminal.corners)
                {
                    corner.SetColor(Color.white);
                }
            }
            
            TerminalBuilderSetup.ActiveFloorHasChangedEvent -= ActiveFloorHasChangedEvent;
            
            m_uiController.ShowTerminalConstructionHelper(false);
            
            HideToolTip();
        }
        
        //Fires when user right mouse click
        public override void Cancel()
        {
            base.Cancel();
            
            // A right click that cancels the tool also clears the selected top-panel button.
            m_uiController.DiscardSelectedTopPanelButton();
        }

        public override void UpdateCursor(bool isOverUI)
        {
            base.UpdateCursor(isOverUI);

            // Unlike Update(bool), this path runs the per-frame logic even while the pointer is
            // over UI.
            Update();
        }

        public override void Update(bool isOverUI)
        {
            base.Update(isOverUI);

            if (isOverUI)
                return;

            Update();
        }

        /// <summary>
        /// Per-frame drag and hover logic. It snaps the mouse position, moves the cursor and any
        /// active corner, updates the price, offers wall splitting, and runs live validation with
        /// colouring.
        /// </summary>
        public void Update()
        {
            if(m_leftCtrl)
                return;
            
            // The button state is read up front because a click on a wall splits it later in this
            // method.
            var pressed = m_inputManager.GetMouseButtonDown(0);
            
            // While dragging, the active corner's own walls are excluded from snapping so the
            // corner does not snap onto the walls it moves.
            var ignoreSnappedObjects = m_activeCorner != null
                ? new List<ISnappedObject>(m_activeCorner.wallByNeighbour.Values.Cast<ISnappedObject>())
                : null;

            SnappingInfo snappingInfo = m_builder.SnapToNearest(
                m_activeCorner?.data,
                this.worldPosition,
                ignoreSnappedObjects);

            m_cursor.position = snappingInfo.position;

            // On floors above zero only the cursor moves; dragging, splitting and validation are
            // skipped.
            if (TerminalBuilderSetup.floor > 0)
                return;

            if (m_activeCorner != null)
            {
                m_activeCorner.position = snappingInfo.position;
                
                var cost = GetCost();
                // The price helper is refreshed every frame with the area growth, the cost and
                // whether it can be afforded.
                m_uiController.augmentationHelper.UpdateFor(Input.mousePosition, GetAreaDiff(), cost, DependencyResolver.Get<FinanceManager>().CanBuyItemWithCost(cost) );
            }
            else
            {
                m_cursor.Update();
            }

            if (snappingInfo.isSnapped)
            {
                var wall = snappingInfo.snappedObject as Wall;
                if (wall != null)
                {
                    // Walls with holes cannot be split; on other walls the add-corner cursor is
                    // shown and a click splits at the snapped position.
                    if (wall.holesAmount == 0)
                    {
                        m_cursorManager.ActivateCursor(Global.TerminalEditingToolAddCornerIndex);
                        if (pressed)
                            SplitWall(wall, snappingInfo.position);
                    }
                }
            }
            
            if (m_activeCorner != null)
            {
                var errorResult = Validate();

                // Validation runs every frame during a drag, so the tooltip and the red or white
                // wall colouring follow the corner as it moves.
                if (errorResult.error)
                    ShowToolTip(errorResult);
                else
                    HideToolTip();
                
                SetColorForCornerRooms(m_activeCorner, !errorResult.error ? Color.white : Color.red);
                
                return;
            }

            HideToolTip();
        }

        private void ApplyCornerPosition()
        {
            // Storing the accepted position here makes the ResetCornerPosition call in Finish keep
            // it instead of rolling back.
            m_startCornerPosition = m_activeCorner.position;

            // Neighbours are copied into a new list before the command runs, and their meshes are
            // rebuilt after it to match the new corner position.
            var ns = new List<Corner>(m_activeCorner.neighbours);

            var terminalIndex = m_builder.terminals.IndexOf(m_activeCorner.terminal);
            var cornerIndex = m_activeCorner.terminal.corners.IndexOf(m_activeCorner);
            // The command is addressed by the terminal's index in the builder and the corner's
            // index in that terminal, and it carries the area growth.
            var cmd = new EditCommand(terminalIndex, cornerIndex, m_activeCorner.position, GetAreaDiff());
            if (m_commandManager.CheckCommand(cmd, out var blocker))
            {
                m_commandManager.ExecuteCommand(cmd);
            }
            else
            {
                // On rejection the command is exposed as failedCommand only while the blocker's
                // description is logged, then cleared.
                m_commandManager.failedCommand = cmd;
                Debug.LogError("Couldn't edit terminal " + blocker.description);
                m_commandManager.failedCommand = null;
            }

            foreach (var n in ns) n.UpdateMesh(false);
        }

        private void SplitWall(Wall wall, Vector3 position)
        {
            var terminalIndex = m_builder.terminals.IndexOf(wall.terminal);
            // Despite its name, this is the wall's index within the terminal's walls list, which
            // is what SplitWallCommand receives.
            var cornerIndex = wall.terminal.walls.IndexOf(wall);

            var cmd = new SplitWallCommand(terminalIndex, cornerIndex, position);
            
            if(m_commandManager.CheckCommand(cmd, out var blocker))
            {
                m_commandManager.ExecuteCommand(cmd);
            }
            else
            {
                m_commandManager.failedCommand = cmd;
                Debug.LogError("Couldn't edit terminal " + blocker.description);
                m_commandManager.failedCommand = null;
            }

            // The corner created by the split is found by snapping at the split position; if none
            // is found, no drag starts.
            m_activeCorner = TrySnapToCorner(position);
            if (m_activeCorner == null)
                return;
            m_activeCorner.UpdateMesh(true);
            m_activeCorner.SetColor(m_activeCornerColor);
            // The split point becomes the drag start and the baseline for pricing, and the
            // force-start flag makes CheckInput begin the drag.
            m_startCornerPosition = position;
            m_forceStart = true;
            ShowPrice();
        }

        private void RemoveCorner(Corner corner)
        {
            var terminalIndex = m_builder.terminals.IndexOf(corner.terminal);
            var cornerIndex = corner.terminal.corners.IndexOf(corner);

            var cmd = new RemoveCornerCommand(terminalIndex, cornerIndex);
            if(m_commandManager.CheckCommand(cmd, out var blocker))
            {
                m_commandManager.ExecuteCommand(cmd);
            }
            else
            {
                m_commandManager.failedCommand = cmd;
                Debug.LogError("Couldn't edit terminal " + blocker.description);
                m_commandManager.failedCommand = null;
            }
        }

        private void SetColorForCornerRooms(Corner corner, Color color)
        {
            foreach (var room in corner.rooms)
                foreach (var wall in room.walls)
                    wall.SetColor(color);
        }

        /// <summary>
        /// Sorts the directions from a corner to its neighbours by angle. It fails on two identical
        /// directions, and on any pair that is adjacent in angular order (with wrap-around) being
        /// closer than AllowedAngleBetweenLines. When ignoreCorner is a neighbour, that corner's
        /// other neighbour is used in its place, which simulates removing it. For example, sorted
        /// angles of 10 and 350 degrees give a DeltaAngle of -20, so the gap is 20.
        /// </summary>
        private ErrorResult CheckAngles(Corner corner, Corner ignoreCorner = null)
        {
            var anglesDirectionsSorted = new SortedList<float, Corner>();
            foreach (var c in corner.neighbours)
            {
                var cnr = c == ignoreCorner
                    ? ignoreCorner.neighbours[ignoreCorner.neighbours[0] == corner ? 1 : 0]
                    : c;
                var angle = MathHelper.GetAngle(corner.position, cnr.position);

                // SortedList.Add throws on a duplicate key, so identical directions are reported
                // as an angle error first.
                if (anglesDirectionsSorted.ContainsKey(angle))
                    return new ErrorResult(true, BuilderErrors.AngleLimitOnIntersectionError);

                anglesDirectionsSorted.Add(angle, cnr);
            }

            for (var i = 0; i < anglesDirectionsSorted.Count; i++)
            {
                var first = anglesDirectionsSorted.Keys[i];
                var second = anglesDirectionsSorted.Keys[(i + 1) % anglesDirectionsSorted.Count];

                var angleDiff = Mathf.Abs(Mathf.DeltaAngle(first, second));

                if (angleDiff < m_builder.stencilContentProvider.AllowedAngleBetweenLines)
                    return new ErrorResult(true, BuilderErrors.AngleLimitOnIntersectionError);
            }

            return ErrorResult.NoError;
        }

        //Check for all errors
        private ErrorResult Validate()
        {
            if (m_activeCorner == null)
                return ErrorResult.NoError;

            if (worldInput.isOutsideTheWorld)
                return BuilderErrors.OutsideErrorResult;

            if (!DependencyResolver.Get<FinanceManager>().CanBuyItemWithCost(GetCost()))
                return new ErrorResult(true, LocalizationManager.GetLocalized(BuilderErrors.NotEnoughMoneyError));

            //Check to not allowed edit rooms which will has less then 4 corners
            if (m_activeCorner.rooms.Count == 1 && m_activeCorner.rooms[0].corners.Count == 3 &&
                m_activeCorner.rooms[0].GetRoomDirection() != PolygonDirection.Clockwise)
            {
                return new ErrorResult(true, LocalizationManager.GetLocalized(BuilderErrors.CannotChangeRoomDirectionDuringEditingError));
            }

            // Angles are checked at the dragged corner and at each neighbour, since moving one
            // corner changes the angles at both ends of its walls.
            var errorResult = CheckAngles(m_activeCorner);
            if (errorResult.error) return errorResult;
            foreach (var corner in m_activeCorner.neighbours)
            {
                errorResult = CheckAngles(corner);
                if (errorResult.error) return errorResult;
            }

            foreach (var room in m_activeCorner.rooms)
            {
                foreach (var wall in room.walls)
                {
                    foreach (var wall2 in m_activeCorner.walls)
                    {
                        if (wall != wall2)
                        {
                            // Every wall of each adjacent room is tested against each wall of the
                            // dragged corner, ignoring crossings within 0.1 of the moved wall's
                            // endpoints, where walls legitimately meet.
                            if (Geometry.Utils.CheckIntersections(wall.lineData.targetLine,
                                wall2.lineData.targetLine, out var intersection) &&
                                Vector3.Distance(intersection, wall2.lineData.targetLine.p0) >= 0.1f &&
                                Vector3.Distance(intersection, wall2.lineData.targetLine.p1) >= 0.1f)
                            {
                                return new ErrorResult(true, LocalizationManager.GetLocalized(BuilderErrors.WallsIntersectionError));
                            }
                        }
                    }
                }

                for (var i = 0; i < room.corners.Count; ++i)
                {
                    var corner1 = room.corners[i];
                    var corner2 = room.corners[(i + 1) % room.corners.Count];
                    // Consecutive corners, wrapping from last to first, must be at least about 5
                    // units apart; the 4.99 threshold lets exactly 5 pass despite float error.
                    if (Vector3.Distance(corner1.position, corner2.position) < 4.99f)
                    {
                        return new ErrorResult(true, BuilderErrors.TooShortDistanceError);
                    }
                }

                foreach (var room2 in m_activeCorner.terminal.rooms)
                {
                    if (room != room2 && room.shape.IntersectsWith(room2.shape, PolygonsRelation.Intersects))
                    {
                        return new ErrorResult(true, BuilderErrors.PolygonsIntersectionError);
                    }
                }

                var ignoreSnappedObjects = new List<ISnappedObject> { m_activeCorner };
                ignoreSnappedObjects.AddRange(m_activeCorner.walls.ConvertAll(x => (ISnappedObject)x));

                // With the corner and its own walls ignored, any other snap target at the corner
                // position means it sits on other geometry.
                if (m_builder
                    .SnapToNearest(null, m_activeCorner.position, ignoreSnappedObjects)
                    .isSnapped)
                {
                    return new ErrorResult(true, BuilderErrors.PolygonsIntersectionError);
                }

                //Check intersection with GameObjects and Roads
                foreach (var r in m_activeCorner.rooms)
                {
                    // Every placement destination blocks a room.
                    var blockingDestination = GameObjectInfo.PlacementDestination.all;
                    // Failing rooms are outlined in yellow for debugging before the error is
                    // returned.
                    if (CheckIntersectionWithBlockers(r.shape, blockingDestination))
                    {
                        r.shape.mutablePoints.DrawPoly(0f, Color.yellow, 1f, true, true);
                        return new ErrorResult(true, BuilderErrors.PolygonsIntersectionError);
                    }
                }
            }

            // Every other corner of every terminal that is not on this wall must stay about 5
            // units or more from the wall line, unless the closest point lies at the line's end
            // where t is about 1.
            foreach (var wall in m_activeCorner.walls)
            {
                foreach (var terminal in m_builder.terminals)
                {
                    for (var i = 0; i < terminal.corners.Count; ++i)
                    {
                        var corner = terminal.corners[i];
                        if (corner != m_activeCorner && !corner.walls.Contains(wall))
                        {
                            var line = wall.lineData.targetLine;
                            var closestPoint = line.GetClosestPointToPoint(corner.position);
                            var t = line.GetT(closestPoint);
                            if (Vector3.Distance(closestPoint, corner.position) < 4.99f &&
                                Mathf.Abs(t - 1f) > 0.01f)
                            {
                                return new ErrorResult(true, BuilderErrors.WallTooCloseToCornerError);
                            }
                        }
                    }
                }
            }

            return ErrorResult.NoError;
        }

        /// <summary>
        /// Reports whether the active corner or the given room shape collides with any blocker
        /// stored on the builder. With blockerObjects null, nothing blocks.
        /// </summary>
        public bool CheckIntersectionWithBlockers(Shape shape,
            GameObjectInfo.PlacementDestination blockingDestination = GameObjectInfo.PlacementDestination.unknown)
        {
            if (m_builder.blockerObjects != null)
            {
                foreach (var blocker in m_builder.blockerObjects)
                {
                    // This point test runs before the destination filter, so the corner inside any
                    // blocker's shape is rejected whatever blockingDestination is.
                    if (blocker.shape.ContainsPoint(m_activeCorner.position.ToV2()))
                        return true;

                    // A blocker is considered only when the passed mask contains its destination
                    // flag; with the default unknown, typically only the point test above applies.
                    if (blockingDestination.HasFlag(blocker.placementDestination))
                    {
                        var relation = blocker.shape.RelationWithPolygon(shape.mutablePoints);
                        switch (relation)
                        {
                            case PolygonsRelation.Contains:
                                // When the relation is Contains, this continue moves on to the
                                // next blocker, skipping the wall test below.
                                continue;
                            case PolygonsRelation.Intersects:
                                // Segments between consecutive points of both shapes are tested
                                // pairwise; the first crossing outlines the blocker in red and
                                // reports a collision.
                                for (var i = 0; i < shape.mutablePoints.Count - 1; i++)
                                {
                                    var s1 = shape.mutablePoints[i];
                                    var s2 = shape.mutablePoints[i + 1];
                                    var l1 = new Line(s1.ToV3(), s2.ToV3());

                                    for (var j = 0; j < blocker.shape.mutablePoints.Count - 1; j++)
                                    {
                                        var w1 = blocker.shape.mutablePoints[j];
                                        var w2 = blocker.shape.mutablePoints[j + 1];
                                        var l2 = new Line(w1.ToV3(), w2.ToV3());

                                        if (Geometry.Utils.CheckIntersections(l1, l2, out _))
                                        {
                                            blocker.shape.mutablePoints.DrawPoly(0f, Color.red, 1f, true, true);
                                            return true;
                                        }
                                    }
                                }

                                break;
                        }

                        //check intersection of all walls with all objects
                        foreach (var wall in m_activeCorner.walls)
                        {
                            if (blocker.shape.IntersectsWithLine(wall.corner1.position.ToV2(), wall.corner2.position.ToV2(),
                                PolygonAndLineRelation.Intersects | PolygonAndLineRelation.Contains))
                            {
                                return true;
                            }
                        }
                    }
                }
            }

            return false;
        }

        private void ShowToolTip(ErrorResult errorResult)
        {
            // Non-error results are ignored so callers can pass any result; over the UI, the
            // tooltip is hidden instead of shown.
            if (errorResult.error == false)
                return;
            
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
            if (m_toolTipShowed == true)
            {
                m_toolTipShowed = false;
                m_uiController.HideToolTip();
            }
        }

        private void ActiveFloorHasChangedEvent(int floor)
        {
        }
        
        /// <summary>
        /// Part of ITopPanelTool: the tooltip is the item name unchanged, and the price is always
        /// zero.
        /// </summary>
        public string GetToolTipFor(string itemName)
        {
            return itemName;
        }

        public float GetPriceFor(string itemName)
        {
            return 0f;
        }
    }
}
