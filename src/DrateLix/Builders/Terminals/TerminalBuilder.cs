/*
 * Keeps the scene's list of terminals and handles the whole life of their rooms: checking a drawn
 * outline, building it, removing walls or rooms, snapping, and saving and loading. CanBuild checks
 * a proposed outline and returns a BuildResult that names a BuildingAlgorithm and the target
 * terminal or room. Build(BuildResult) then charges the cost, carries out that algorithm and calls
 * NotifyUpdateListeners. Awake registers the builder with DependencyResolver and
 * ConstructionManager; Start resolves the finance, input and settings managers, which CanBuild,
 * GetCost and Update read. TryGetClickableObject fills a highlight list that Update draws and
 * clears every frame, and loading runs PrepareToLoadGame, LoadGame and Loaded in that order.
 */
using DG.Tweening;
using DG.Tweening.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using DrateLix.Structures;
using UnityEngine;
using Geometry;
using ExtensionMethods;
using DrateLix.Utilities;
using Object = UnityEngine.Object;

namespace DrateLix.Builders.Terminals
{
    /// <summary>
    /// Serves as the save participant (ISaveData) and as a constructor for wall and terminal
    /// placement destinations (IConstructor).
    /// </summary>
    public class TerminalBuilder : MonoBehaviour, ISaveData, IConstructor
    {
        /// <summary>
        /// Provider of terminal content, cost-free data such as floor height and the allowed line
        /// angle, and the content used when rebuilding saved terminals; it is refreshed in Awake
        /// before any terminal is created.
        /// </summary>
        public TerminalContentProvider contentProvider;
        public TerminalContentProvider stencilContentProvider;

        /// <summary>
        /// Assigned only in Start, so CanBuild, GetCost and Update must not run before Start has
        /// run.
        /// </summary>
        private GlobalSettingsManager m_globalSettingsManager;
        private FinanceManager m_financeManager;
        private InputManager m_inputManager;

        /// <summary>
        /// Registered terminals, in registration order, which sets the order of every snap and hit
        /// search; only the private Build(Terminal) adds, Unregister removes and PrepareToLoadGame
        /// clears.
        /// </summary>
        private readonly List<Terminal> m_terminals = new List<Terminal>();

        /// <summary>
        /// Blocking areas tested by CheckIntersectionWithBlockers; a null list means nothing
        /// blocks.
        /// </summary>
        public List<Blocker> blockerObjects;
        /// <summary>
        /// Result of HasCommonRoom: Inside when a room shared by the outline's two end parts
        /// contains the probe point, Outside when a shared room exists but the probe point is not
        /// inside it, NoCommonRoom otherwise.
        /// </summary>
        public enum CommonRoomRelation
        {
            NoCommonRoom,
            Inside,
            Outside
        }
        /// <summary>
        /// Chosen by CanBuild and dispatched by Build(BuildResult); Build only logs an error for
        /// Error.
        /// </summary>
        public enum BuildingAlgorithm
        {
            Error,
            BuildRoom,
            CompleteRoom,
            SplitRoom,
            UnionTerminals
        }

        /// <summary>
        /// Returns the internal list itself, so adding to it skips terminal.Build and the builder
        /// back reference.
        /// </summary>
        public List<Terminal> terminals => m_terminals;

        #region IConstructor
        /// <summary>
        /// True when at least one of the innerWall, outerWall or terminal flags is set in the
        /// requested destinations.
        /// </summary>
        public bool SupportsDestination(GameObjectInfo.PlacementDestination destinations)
        {
            return destinations.HasFlag(GameObjectInfo.PlacementDestination.innerWall) || destinations.HasFlag(GameObjectInfo.PlacementDestination.outerWall) 
                || destinations.HasFlag(GameObjectInfo.PlacementDestination.terminal);
        }
        
        /// <summary>
        /// Gathers targets from each terminal in registration order into a new list, which is empty
        /// when there are no terminals.
        /// </summary>
        public List<IConstructionTarget> TargetsForDestinations(GameObjectInfo.PlacementDestination destinations)
        {
            List<IConstructionTarget> targets = new List<IConstructionTarget>();

            foreach (Terminal terminal in m_terminals)
                targets.AddRange(terminal.GetConstructionTargets(destinations));
            
            return targets;
        }

        public List<IConstructionTarget> SnappingTargetsForDestinations(GameObjectInfo.PlacementDestination destinations)
        {
            // Callers of this method receive null rather than an empty list.
            return null;
        }

        /// <summary>
        /// Appends each terminal's obstacles to the caller's list, creating it when null, and
        /// returns the same list that the ref parameter now holds.
        /// </summary>
        public List<IShapedObject> ObstaclesForDestination(GameObjectInfo.PlacementDestination destinations, Type destinationManagerType, ref List<IShapedObject> obstacles)
        {
            if (obstacles == null)
                obstacles = new List<IShapedObject>();
            
            foreach (Terminal terminal in m_terminals)
                obstacles.AddRange(terminal.GetObstaclesForDestination(destinations));

            return obstacles;
        }
        
        public void DisplaySpacingAreasPlacementDestination(GameObjectInfo.PlacementDestination destinations)
        {
        }
        
        public void ClearSpacingAreas()
        {
        }
        #endregion
        private void Awake()
        {
            // Registration happens first so other components can resolve this builder even if a
            // later step in Awake fails.
            DependencyResolver.Add(this);
			// Content must be refreshed before CreateTerminal asks the provider for any TypeId.
			contentProvider.Refresh();
            var constructionManager = DependencyResolver.Get<ConstructionManager>(true);
            constructionManager.RegisterConstructor(this);
        }

        private void OnDestroy()
        {
            DependencyResolver.Remove<TerminalBuilder>(this);
        }

        private void Start()
        {
            m_globalSettingsManager = DependencyResolver.Get<GlobalSettingsManager>(true);
            m_financeManager = DependencyResolver.Get<FinanceManager>(true);
            m_inputManager = DependencyResolver.Get<InputManager>(true);
            
            // Each tool receives this builder, so tools act through its methods and its terminal
            // list.
            Tool.RegisterTool(new TerminalBuilderToolPolygon(this));
            Tool.RegisterTool(new TerminalBuilderToolRect(this));
            Tool.RegisterTool(new TerminalBuilderEditingTool(this));
            Tool.RegisterTool(new NavMeshTool(this));
        }

        /// <summary>
        /// Looks the content up by TypeId in the given provider, then hands off to the
        /// content-based overload.
        /// </summary>
        public Terminal CreateTerminal(TypeId typeId, TerminalContentProvider contentProvider)
        {
            var terminalContent = contentProvider.Get(typeId);
            return CreateTerminal(terminalContent, contentProvider);
        }
        
        /// <summary>
        /// Uses the content's own factory with the content name and sets the builder back
        /// reference; the terminal is not registered or built here.
        /// </summary>
        public Terminal CreateTerminal(TerminalContent terminalContent, TerminalContentProvider contentProvider)
        {
            var terminal = terminalContent.Create(terminalContent.name, contentProvider);
            terminal.builder = this;
            return terminal;
        }
        
        /// <summary>
        /// Creates the terminal, then adds it to m_terminals and calls terminal.Build through the
        /// private Build.
        /// </summary>
        public Terminal CreateAndRegisterTerminal(TypeId typeId, TerminalContentProvider contentProvider)
        {
            Terminal terminal = CreateTerminal(typeId, contentProvider);
            Build(terminal);

            return terminal;
        }


        /// <summary>
        /// Destroys the terminal but leaves it in m_terminals; UnregisterAndDestroy also removes
        /// it.
        /// </summary>
        public void DestroyTerminal(Terminal terminal)
        {
            terminal.Destroy(true);
        }

        public void UnregisterAndDestroy(Terminal terminal)
        {
            // The terminal is removed from the list and told it is unregistered before it is
            // destroyed.
            Unregister(terminal);
            DestroyTerminal(terminal);
        }

        /// <summary>
        /// Rebuilds a terminal from a saved entity using this builder's contentProvider, merging
        /// each room in the stored order and then registering it; BuildRoom and LoadGame both go
        /// through here.
        /// </summary>
        private void Build(Terminal.TerminalEntity terminalEntity)
        {
            Terminal newTerminal = CreateTerminal(terminalEntity.typeId, contentProvider);

            newTerminal.builder = this;
            
            for (int i = 0; i < terminalEntity.rooms.Count; i++)
            {
                var roomEntity = terminalEntity.rooms[i];
                newTerminal.MergeRoom(roomEntity, newTerminal.content);
            }
            
            Build(newTerminal);
        }

        private void Build(Terminal terminal)
        {
            // The terminal is in the list before its Build runs, so code reached from
            // terminal.Build already sees it registered.
            m_terminals.Add(terminal);
            terminal.Build();
        }

        private void Unregister(Terminal terminal)
        {
            m_terminals.Remove(terminal);
            terminal.Unregistered();
        }

        /// <summary>
        /// Filled by TryGetClickableObject, drawn by Update, and emptied every frame and by
        /// Destroy.
        /// </summary>
        private List<HighlightData> m_highlightDatas = new List<HighlightData>();

        /// <summary>
        /// Draws the collected highlights in red at the mouse position, then clears them, so a
        /// highlight lasts only while the hover search refills it each frame.
        /// </summary>
        private void Update()
        {
            if (m_highlightDatas.Count > 0)
            {
                Highlighter.Highlight(m_highlightDatas, true, m_inputManager.mousePosition, Color.red);
            }

            m_highlightDatas.Clear();
        }



        /// <summary>
        /// Color applied to every corner by HighlightCorners; HideCornersHighlighting sets white
        /// instead.
        /// </summary>
        public Color m_highlightedCornerColor = new Color(0.48f, 1f, 0.8f);

        /// <summary>
        /// Asks each terminal in registration order and returns the first snapped result; if none
        /// snaps, returns an empty SnappingInfo at the unchanged position with 0, so the result is
        /// never null.
        /// </summary>
        public virtual SnappingInfo SnapToNearest(Vector3 position)
        {
            foreach (var terminal in m_terminals)
            {
                var result = terminal.snappingHelper.SnapToNearest((Data)null, position, null, null, null, false);
                if (result.isSnapped)
                    return result;
            }

            return new SnappingInfo(SnapResult.Empty, position, 0);
        }

        /// <summary>
        /// Same first-snap-wins search, passing the data, ignore list, start snap and iteration
        /// flag through to each terminal's snapping helper.
        /// </summary>
        public virtual SnappingInfo SnapToNearest(Data data, Vector3 position, List<ISnappedObject> ignoreObjects = null, SnappingInfo startSnappingInfo = null, bool secondIteration = false)
        {
            foreach (var terminal in m_terminals)
            {
                var result = terminal.snappingHelper.SnapToNearest(data, position, null, ignoreObjects, startSnappingInfo, secondIteration);
                if (result.isSnapped)
                    return result;
            }

            return new SnappingInfo(SnapResult.Empty, position, 0);
        }
        
        /// <summary>
        /// Unlike the other overloads this one accepts any non-null result as a hit and returns
        /// null when no terminal answers.
        /// </summary>
        public virtual SnappingInfo SnapToNearest(TypeId typeId, Data data, Vector3 position, List<ISnappedObject> ignoreObjects = null, bool snappedToAngle = false)
        {
            foreach (var terminal in m_terminals)
            {
                var result = terminal.snappingHelper.SnapToNearest(typeId, data, position, null, ignoreObjects, snappedToAngle);
                if (result != null)
                    return result;
            }

            return null;
        }

        

        /// <summary>
        /// A wall is removed by merging the rooms it separates (UnionRooms); a room is destroyed
        /// from its terminal; other objects and null change nothing, but highlights are cleared in
        /// every case.
        /// </summary>
        public void Destroy(IClickableObject clickableObject)
        {
            if (clickableObject != null)
            {
                if (clickableObject is Wall wall)
                {
                    Terminal terminal = wall.terminal;
                    terminal.UnionRooms(wall);
                }
                else if (clickableObject is Room room)
                {
                    Terminal terminal = room.terminal;
                    terminal.DestroyRoom(room, true, true);
                }
            }
            
            m_highlightDatas.Clear();
        }

        /// <summary>
        /// Tests every wall of every terminal against the input ray and keeps the nearest hit; with
        /// no hit the method returns false, hitWall is null and distance stays float.MaxValue.
        /// </summary>
        public bool RaycastWall(InputManager.WorldInput worldInput, out IWall hitWall, out float distance)
        {
            float minDist = float.MaxValue;

            hitWall = null;
            distance = float.MaxValue;
            foreach (var terminal in m_terminals)
            {
                foreach (var wall in terminal.walls)
                {
                    float d;
                    if (wall.IntersectsRay(worldInput.inputRay, out d))
                    {
                        if (d < minDist)
                        {
                            minDist = d;
                            hitWall = wall;
                            distance = d;
                        }
                    }
                }
            }

            return hitWall != null;
        }

        /// <summary>
        /// Walls are searched first and win over rooms: only inner walls hit by the ray that pass
        /// CheckIfWallCanBeRemoved and have no holes along their straight path qualify, nearest
        /// first; without one, the first terminal with a hole-free room under the input point
        /// supplies it.
        /// </summary>
        public IClickableObject TryGetClickableObject(InputManager.WorldInput worldInput)
        {
            IClickableObject clickableObject = null;

            m_highlightDatas.Clear();
            float minDist = float.MaxValue;

            foreach (var t in m_terminals)
            {
                foreach (var wall in t.walls)
                {
                    float dist;
                    
                    if (wall.wallType != WallType.Inner)
                        continue;

                    if (wall.IntersectsRay(worldInput.inputRay, out dist))
                    {
                        if (!CheckIfWallCanBeRemoved(wall))
                            continue;

                        // The path is the chain of corners the wall belongs to; each consecutive
                        // corner pair is linked by one wall, found through GetCommonWall, and any
                        // wall with holes in the chain disqualifies the hit.
                        List<Corner> corners = t.GetWallPath(wall);

                        bool hasHoles = false;
                        for (var j = 0; j < corners.Count - 1; j++)
                        {
                            var straightCorner1 = corners[j];
                            var straightCorner2 = corners[j + 1];
                            var commonWall = t.builder.GetCommonWall(straightCorner1, straightCorner2);

                            if (commonWall.holesAmount > 0)
                            {
                                hasHoles = true;
                                break;
                            }
                        }

                        if (!hasHoles && dist < minDist)
                        {
                            minDist = dist;
                            clickableObject = wall as IClickableObject;
                            m_highlightDatas.AddRange(t.GetHighlightedData(wall));
                        }
                    }
                }
            }

            // A qualifying wall is returned without looking at rooms.
            if (clickableObject != null)
                return clickableObject;

            foreach (var t in m_terminals)
            {
                var room = t.GetRoomUnderPoint(worldInput.position);
                clickableObject = room;
                // Rooms whose zone has holes are passed over and the search moves to the next
                // terminal.
                if (clickableObject != null && room.zone.holes.Count <= 0)
                {
                    m_highlightDatas.AddRange(clickableObject.highlightDatas);

                    return clickableObject;
                }
            }

            return null;
        }

        /// <summary>
        /// Checks both ends of the wall's straight path: every room at the first corner not bounded
        /// by the first segment's wall, and every room at the last corner not bounded by the last
        /// segment's wall, must pass CanWallBeRemovedFromRoom; the path needs at least two corners.
        /// </summary>
        private bool CheckIfWallCanBeRemoved(IWall wall)
        {
            var corners = wall.terminal.GetWallPath(wall);
            var corner1 = corners[0];
            var corner2 = corners[1];
            var lastWall = GetCommonWall(corner1, corner2);

            foreach (var room in corner1.rooms)
            {
                if (!room.walls.Contains(lastWall))
                {
                    if (!CanWallBeRemovedFromRoom(room, lastWall))
                        return false;
                }
            }

            var corner = corners[corners.Count - 1];
            var preCorner = corners[corners.Count - 2];
            var lastPreWall = GetCommonWall(corner, preCorner);

            foreach (var room in corner.rooms)
            {
                if (!room.walls.Contains(lastPreWall))
                {
                    if (!CanWallBeRemovedFromRoom(room, lastPreWall))
                        return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Counts room corners that stay anchored once the wall is gone: a corner counts if it
        /// keeps more than two walls after discounting this wall, or if it is one of the terminal's
        /// outer corners. Two such corners are enough. Example: corners with 3 (touching the wall),
        /// 2, 4 and 3 walls, none outer: the first drops to 2, the second has 2, the third counts,
        /// the fourth makes two and returns true.
        /// </summary>
        private bool CanWallBeRemovedFromRoom(Room room, IWall wall)
        {
            int count = 0;

            foreach (var corner in room.corners)
            {
                var cornerWallsCount = corner.walls.Count;

                if (corner.walls.Contains(wall))
                {
                    cornerWallsCount--;
                }

                if (cornerWallsCount > 2)
                {
                    count++;
                }
                else if (room.terminal.outerCorners.Contains(corner))
                {
                    count++;
                }

                if (count == 2)
                    return true;
            }

            return false;
        }



        /// <summary>
        /// Runs its checks in a fixed order and returns at the first failure with errorResult set:
        /// corner count, snap match, blockers, crossing of the last segment, floor, funds, world
        /// bounds, checks on the last segment, single terminal, then choosing SplitRoom,
        /// CompleteRoom or BuildRoom.
        /// </summary>
        public BuildResult CanBuild(TypeId terminalTypeId, Room.RoomEntity roomEntity, bool closed = false)
        {
            var result = new BuildResult(terminalTypeId, roomEntity);

            if (roomEntity.corners.Count <= 1)
            {
                // keepToolWorking lets the tool go on placing points instead of ending the stroke.
                result.keepToolWorking = true;
                result.errorResult = new ErrorResult(true, LocalizationManager.GetLocalized(BuilderErrors.TooShortDistanceError));
                return result;
            }

            var terminalContent = contentProvider.Get(terminalTypeId);
            // Height of the room's floor, e.g. a floor height of 4 on floor 2 gives 8.
            var floorHeight = contentProvider.floorHeight * roomEntity.floor;
            // One segment per consecutive corner pair, so an outline of n corners gives n - 1
            // segments and no closing edge is added here.
            var linesCount = roomEntity.corners.Count - 1;

            var lines = new List<LineData>(linesCount);
            var snappedPoints = new List<SnappingInfo>(roomEntity.corners.Count);

            for (int i = 0; i < linesCount; i++)
            {
                var corner = (Vector2)roomEntity.corners[i];
                var nextCorner = (Vector2)roomEntity.corners[(i + 1) % roomEntity.corners.Count];
                lines.Add(new LineData(corner.ToV3(floorHeight), nextCorner.ToV3(floorHeight), null, new List<float> { terminalContent.wall.width }));
            }
            for (var i = 0; i < roomEntity.corners.Count; i++)
            {
                // Every corner must already sit at its snapped position: if snapping moves it more
                // than 0.01 away, the outline is rejected.
                var snapInfo = SnapToNearest((Vector3)roomEntity.corners[i].ToV3(floorHeight));
                
                if (Vector3.Distance(snapInfo.position, roomEntity.GetCornerPosition(i, contentProvider.floorHeight)) > 0.01f)
                {
                    result.errorResult = new ErrorResult(true, $"Corner position {roomEntity.GetCornerPosition(i, contentProvider.floorHeight)} and snapped position {snapInfo.position} are different");
                    return result;
                }

                snappedPoints.Add(snapInfo);
            }

            var points = snappedPoints.Select(x => x.position.ToV2()).ToList();
            var roomShape = new Shape(points);

            // The closed flag decides whether a blocker that contains the outline blocks it.
            if (CheckIntersectionWithBlockers(roomShape, closed, GameObjectInfo.PlacementDestination.unknown))
            {
                result.errorResult = new ErrorResult(true, BuilderErrors.PolygonsIntersectionError);
                return result;
            }

            // Only for an open outline: the newest segment is tested against each earlier one, and
            // a crossing within 0.1 of the newest segment's start is ignored because it meets its
            // neighbour there.
            if (lines.Count > 1 && snappedPoints[0].position!=snappedPoints[snappedPoints.Count-1].position)
            {
                var lastLineData = lines[lines.Count - 1];
                for (int i = 0; i < lines.Count - 1; i++)
                {
                    if (Utils.CheckIntersections(lines[i].targetLine, lastLineData.targetLine, out var ip) && Vector3.Distance(ip, lastLineData.targetLine.p0) > 0.1f)
                    {
                        result.errorResult = new ErrorResult(true, LocalizationManager.GetLocalized(BuilderErrors.WallsIntersectionError));
                        return result;
                    }
                }
            }

            if (TerminalBuilderSetup.floor > 0)
            {
                result.errorResult = new ErrorResult(true, LocalizationManager.GetLocalized("MULTIFLOOR_CONSTRUCTING_IS_NOT_AVAILABLE_YET_ERROR"));
                return result;
            }

            // Cost is area times the cost per square unit, e.g. an area of 120 at 50 each costs
            // 6000.
            result.cost = GetCost(roomShape.area);

            if (!m_financeManager.CanBuyItemWithCost(result.cost))
            {
                result.errorResult = BuilderErrors.NotEnoughMoneyErrorResult;
                return result;
            }

            // The live pointer position, not the outline, decides the outside-the-world error.
            InputManager.WorldInput worldInput = m_inputManager.GetWorldInput(true);
            if (worldInput.isOutsideTheWorld)
            {
                result.errorResult = BuilderErrors.OutsideErrorResult;
                return result;
            }

            // These checks look only at the newest segment, from the second-to-last to the last
            // snapped point.
            if (snappedPoints.Count >= 2)
            {
                var currentSnappingInfo = snappedPoints[snappedPoints.Count - 1];
                var preCurrentSnappingInfo = snappedPoints[snappedPoints.Count - 2];

                if (snappedPoints.Count > 2)
                {
                    var preLine = new Line(snappedPoints[snappedPoints.Count - 3].position, preCurrentSnappingInfo.position);
                    var line = new Line(preCurrentSnappingInfo.position, currentSnappingInfo.position);

                    // DeltaAngle returns a value in -180 to 180; a difference near 180 means the
                    // new segment turns back on the previous one. Example: angles 0 and 175 give
                    // 175, which is 5 from 180, so it fails when AllowedAngleBetweenLines is above
                    // 5.
                    var diff = Mathf.Abs(Mathf.DeltaAngle(preLine.angle, line.angle));
                    if (Math.Abs(180f - diff) < contentProvider.AllowedAngleBetweenLines)
                    {
                        result.errorResult = Wall.angleLimitAngleResultError;
                        return result;
                    }
                }
                
                // Tests the newest segment against the snapped objects of every terminal.
                if (CheckIntersections(snappedPoints, snappedPoints.Count - 2, snappedPoints.Count - 1, result)) return result;

                // A segment shorter than 5 is rejected.
                if (Vector3.Distance(currentSnappingInfo.position, preCurrentSnappingInfo.position) < 5)
                {
                    result.errorResult = new ErrorResult(true, LocalizationManager.GetLocalized("TOO_SHORT_DISTANCE_ERROR"));
                    return result;
                }

                var lineData = new LineData(preCurrentSnappingInfo.position, currentSnappingInfo.position, null, new List<float>());
                {
                    // Each end of the newest segment is checked against whatever it snapped to,
                    // the start end first; unsnapped ends pass.
                    var errorResult = CheckAngles(preCurrentSnappingInfo, lineData, true);
                    if (errorResult.error)
                    {
                        result.errorResult = errorResult;
                        return result;
                    }
                }

                {
                    var errorResult = CheckAngles(currentSnappingInfo, lineData, false);
                    if (errorResult.error)
                    {
                        result.errorResult = errorResult;
                        return result;
                    }
                }
            }

            // All snapped room parts in the outline must belong to one terminal.
            Terminal terminal = null;
            foreach (var snappingInfo in snappedPoints)
            {
                if (!snappingInfo.isSnapped)
                    continue;

                var roomPart = snappingInfo.snappedObject as IRoomPart;
                if (roomPart == null)
                    continue;

                if (terminal != null && terminal != roomPart.terminal)
                {
                    result.errorResult = new ErrorResult(true, LocalizationManager.GetLocalized("DIFFERENT_TERMINALS_ERROR"));
                    return result;
                }

                terminal = roomPart.terminal;
            }

            //Build a new Terminal or from a stencil room that snapped to existing terminals
            {
                var firstPoint = snappedPoints.First();
                var lastPoint = snappedPoints.Last();

                // Both ends lie on parts of an existing terminal, so the outline either splits a
                // room or closes a new room against existing walls.
                if (firstPoint.isSnapped && lastPoint.isSnapped)
                {
                    if (firstPoint.snappedObject is IRoomPart firstRoomPart && lastPoint.snappedObject is IRoomPart)
                    {
                        result.terminal = firstRoomPart.terminal;

                        // Check if the complete polygon is inside an existing room
                        {
                            // SplitRoom is chosen when the probe point between the ends lies
                            // inside a room both ends share.
                            var relation = HasCommonRoom(snappedPoints, out var commonRoom);

                            if (relation == CommonRoomRelation.Inside)
                            {
                                // SplitRoom
                                result.algorithm = BuildingAlgorithm.SplitRoom;
                                result.room = commonRoom;
                                return result;
                            }

                            // 4. Points are in a different position
                            if (snappedPoints.Count > 1)
                            {
                                if (firstPoint.position != lastPoint.position)
                                {
                                    // A two-point stroke that runs along existing structure cannot
                                    // close a room: two corners sharing a wall, both ends on the
                                    // same wall, or a wall paired with one of its own corners all
                                    // set this flag.
                                    bool firstPointIsOnTheNextWall = snappedPoints.Count == 2 && relation == CommonRoomRelation.Outside;
                                    if (snappedPoints.Count == 2)
                                    {
                                        if (snappedPoints[0].snappedObject is Corner straightPath1
                                            && snappedPoints[1].snappedObject is Corner straightPath2)
                                        {
                                            firstPointIsOnTheNextWall = GetCommonWall(straightPath1, straightPath2) != null;
                                        }
                                        else if (snappedPoints[0].snappedObject is IWall wall1 && snappedPoints[1].snappedObject is IWall wall2)
                                        {
                                            firstPointIsOnTheNextWall = snappedPoints[0].snappedObject == snappedPoints[1].snappedObject;
                                        }
                                        else if (snappedPoints[0].snappedObject is IWall wall1WithStraightPath && snappedPoints[1].snappedObject is Corner straightPath3)
                                        {
                                            firstPointIsOnTheNextWall = wall1WithStraightPath.corner1 == straightPath3 || wall1WithStraightPath.corner2 == straightPath3;
                                        }
                                        else if (snappedPoints[1].snappedObject is IWall wall2WithStraightPath && snappedPoints[0].snappedObject is Corner straightPath4)
                                        {
                                            firstPointIsOnTheNextWall = wall2WithStraightPath.corner1 == straightPath4 || wall2WithStraightPath.corner2 == straightPath4;
                                        }
                                    }

                                    // Otherwise CompleteRoom is chosen, after checking that no
                                    // wall on the path with fewer walls (the clockwise one on a
                                    // tie) carries holes.
                                    if (!firstPointIsOnTheNextWall)
                                    {
                                        // Build the complete room
                                        List<IWall> wallsImmutable1 = GetWallPathImmutable(result);
                                        List<IWall> wallsImmutable2 = GetWallPathImmutable(result, PolygonDirection.Count_Clockwise);
                                        var wallsImmutable = wallsImmutable1.Count > wallsImmutable2.Count ? wallsImmutable2 : wallsImmutable1;
                                        if (wallsImmutable != null)
                                        {
                                            foreach (var wall3 in wallsImmutable)
                                            {
                                                if (wall3.holesAmount > 0)
                                                {
                                                    result.errorResult = new ErrorResult(true, LocalizationManager.GetLocalized("CONTAINS_OBJECTS_ON_INTERNAL_WALLS"));
                                                    // Debug.DrawLine marks the offending wall in the
                                                    // scene view for one frame.
                                                    Debug.DrawLine(wall3.corner1.position, wall3.corner2.position, Color.red);
                                                    return result;
                                                }
                                            }
                                        }

                                        result.algorithm = BuildingAlgorithm.CompleteRoom;
                                        return result;
                                    }

                                    // A two-point stroke along one wall cannot close a room.
                                    result.errorResult = new ErrorResult(true, LocalizationManager.GetLocalized("TWO_POINTS_IN_THE_SAME_WALL"));
                                    return result;
                                }
                            }
                            
                        }
                    }
                }

            }

            // Reached when no split or completion applied: the new shape must not intersect or
            // contain an existing terminal if its last point snapped, and a closed unsnapped
            // outline may not nest with any terminal either way.
            if (snappedPoints.Count >= 2)
            {
                var firstSnappingInfo = snappedPoints[0];
                var lastSnappingInfo = snappedPoints[snappedPoints.Count - 1];

                // 6. Didn't snap to any room. The constructing the new room
                // Check for intersect with other terminals and each other
                if (lastSnappingInfo.isSnapped)
                {
                    if (terminals.Any(current => current.shape.IntersectsWith(roomShape, PolygonsRelation.Intersects | PolygonsRelation.Contains)))
                    {
                        result.errorResult = new ErrorResult(true, LocalizationManager.GetLocalized(BuilderErrors.WallsIntersectionError));
                        return result;
                    }
                }
                else if (!firstSnappingInfo.isSnapped && firstSnappingInfo.position == lastSnappingInfo.position)
                {
                    if (terminals.Any(current => current.shape.StrictlyContains(roomShape) || roomShape.StrictlyContains(current.shape)))
                    {
                        result.errorResult = new ErrorResult(true, LocalizationManager.GetLocalized("TERMINAL_CANNOT_CONTAIN_ANOTHER_TERMINAL"));
                        return result;
                    }
                }
            }

            // Outlines of three or more points become a new room; while terminals exist, at least
            // two points must snap to them, and the count stops at two.
            if (snappedPoints.Count > 2)
            {
                if (m_terminals.Count > 0)
                {
                    int snappedPointsCount = 0;
                    foreach (var point in snappedPoints)
                    {
                        if (point.isSnapped)
                        {
                            snappedPointsCount++;
                            if (snappedPointsCount > 1)
                                break;
                        }
                    }

                    //First Sibling Terminal
                    if (snappedPointsCount == 0)
                    {
                        result.errorResult = new ErrorResult(true, LocalizationManager.GetLocalized("MULTITERMINAL_CONSTRUCTING_IS_NOT_AVAILABLE_YET_ERROR"));
                        result.keepToolWorking = true;
                        return result;
                    }

                    //Second Sibling Terminal
                    if (snappedPointsCount < 2)
                    {
                        result.errorResult = new ErrorResult(true, LocalizationManager.GetLocalized("CONNECT_2_CORNERS_TO_THE_EXISTING_TERMINAL_ERROR"));
                        result.keepToolWorking = true;
                        return result;
                    }
                }

                // Each snapped point is checked against the data of the room part it snapped to.
                foreach (var snapInfo in snappedPoints)
                {
                    if (snapInfo.isSnapped)
                    {
                        var roomPart = snapInfo.snappedObject as IRoomPart;
                        if (roomPart == null)
                            continue;
                        var errorResult = CheckAngles(snapInfo, roomPart.data, false);
                        if (errorResult.error)
                        {
                            result.errorResult = errorResult;
                            return result;
                        }
                    }
                }

                result.algorithm = BuildingAlgorithm.BuildRoom;
                return result;
            }

            // A stroke of two or fewer points that reaches here reports no error and is not
            // assigned an algorithm.
            result.errorResult = ErrorResult.NoError;
            return result;
        }

        /// <summary>
        /// Checks the last two snapping infos against every terminal's snapped objects; on error it
        /// stores it in buildResult and returns true.
        /// </summary>
        public bool CheckIntersections(List<SnappingInfo> snappingInfos, int fromIndex, int toIndex, BuildResult buildResult)
        {
            var snapFrom = snappingInfos[snappingInfos.Count - 2];
            var snapTo = snappingInfos[snappingInfos.Count - 1];

            var errorResult = CheckIntersections(null, snapFrom, snapTo);
            if (errorResult.error)
            {
                buildResult.errorResult = errorResult;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns true when the shape is blocked by a blocker whose placementDestination flags are
        /// all present in blockingDestination, following Enum.HasFlag.
        /// </summary>
        public bool CheckIntersectionWithBlockers(Shape shape, bool closed, GameObjectInfo.PlacementDestination blockingDestination = GameObjectInfo.PlacementDestination.unknown)
        {
            if (blockerObjects != null)
            {
                foreach (var blocker in blockerObjects)
                {
                    if (blockingDestination.HasFlag(blocker.placementDestination))
                    {
                        // Overlapping or disjoint blockers are skipped. A containing blocker blocks only a
                        // closed outline. On an intersection, edges are tested pairwise and the
                        // first crossing draws the blocker red and blocks.
                        var result = blocker.shape.RelationWithPolygon(shape.mutablePoints);
                        switch (result)
                        {
                            case PolygonsRelation.Overlaps:
                            case PolygonsRelation.DoNotIntersects:
                                continue;
                            case PolygonsRelation.Contains:
                                return closed;
                            case PolygonsRelation.Intersects:
                                for (int i = 0; i < shape.mutablePoints.Count - 1; i++)
                                {
                                    var p1 = shape.mutablePoints[i];
                                    var p2 = shape.mutablePoints[i + 1];
                                    var l1 = new Line(p1.ToV3(0f), p2.ToV3(0f));

                                    for (int j = 0; j < blocker.shape.mutablePoints.Count - 1; j++)
                                    {
                                        var bp1 = blocker.shape.mutablePoints[j];
                                        var bp2 = blocker.shape.mutablePoints[j + 1];
                                        var l2 = new Line(bp1.ToV3(0f), bp2.ToV3(0f));

                                        if (Utils.CheckIntersections(l1, l2, out var ip))
                                        {
                                            Utils.DrawPoly(blocker.shape.mutablePoints, 0, Color.red, 1, true, true);
                                            return true;
                                        }
                                    }
                                }
                                // Leaves the switch so the next blocker is tested.
                                break;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Works on a copy of the stencil so buildResult is untouched, turns it to the requested
        /// direction, and asks the terminal for the existing walls between its first and last
        /// corner; null when it has fewer than two corners.
        /// </summary>
        private List<IWall> GetWallPathImmutable(BuildResult buildResult, PolygonDirection polygonDirection = PolygonDirection.Clockwise)
        {
            var stencilRoomEntity = new Room.RoomEntity { corners = new List<SerializableVector2>(buildResult.stencilRoomEntity.corners), floor = buildResult.stencilRoomEntity.floor };
            if (stencilRoomEntity.GetDirection() != polygonDirection)
            {
                stencilRoomEntity.Reverse();
            }

            List<IWall> wallsImmutable = null;
            if (stencilRoomEntity.corners.Count >= 2)
            {
                wallsImmutable =
                    buildResult.terminal.FindWallPathImmutable(
                        stencilRoomEntity.GetCornerPosition(0, contentProvider.floorHeight),
                        stencilRoomEntity.GetCornerPosition(
                            stencilRoomEntity.corners.Count - 1,
                            contentProvider.floorHeight));
            }
            return wallsImmutable;
        }

        /// <summary>
        /// Funds are withdrawn before the algorithm runs; the stencil is copied and turned
        /// clockwise so every algorithm sees one winding, and listeners are notified after any
        /// algorithm.
        /// </summary>
        public void Build(BuildResult buildResult)
        {
            m_financeManager.WithdrawFunds(buildResult.cost, FinanceManager.ExpenceCategory.Construction, false);

            var stencilRoomEntity = new Room.RoomEntity {corners = new List<SerializableVector2>(buildResult.stencilRoomEntity.corners), floor = buildResult.stencilRoomEntity.floor};
            if (stencilRoomEntity.GetDirection() == PolygonDirection.Count_Clockwise)
            {
                stencilRoomEntity.Reverse();
            }

            switch (buildResult.algorithm)
            {
                case BuildingAlgorithm.Error:
                    Debug.LogError("cannot build");
                    break;
                case BuildingAlgorithm.BuildRoom:
                    // A new terminal is built from a one-room entity through the same path used
                    // when loading.
                    var terminalEntity = new Terminal.TerminalEntity(){typeId = buildResult.typeId};
                    
                    terminalEntity.rooms.Add(stencilRoomEntity);

                    Build(terminalEntity);
                    break;
                case BuildingAlgorithm.CompleteRoom:
                    // With more than two corners the left-side path is tried first; if the wall
                    // between its end corner and first corner already has a room on the side
                    // matching the outline's winding, the right-side path is used. With two
                    // corners the shorter of both sides wins, left on a tie.
                    List<Corner> completedPath = null;
                    if (stencilRoomEntity.corners.Count > 2)
                    {
                        completedPath = buildResult.terminal.FindPath(stencilRoomEntity, Side.Left, out var startCorner, out var endCorner);

                        Side side = stencilRoomEntity.GetDirectionWithPath(completedPath.ConvertAll(x => x.position.ToSV2())) == PolygonDirection.Clockwise ? Side.Right : Side.Left;

                        Corner lastLengthCornerInPath = endCorner;
                        Corner lastWidthCornerInPath = completedPath.First();
                        var sideWall = GetCommonWall(lastLengthCornerInPath, lastWidthCornerInPath);

                        if (sideWall.HasRoom(lastLengthCornerInPath, lastWidthCornerInPath, side))
                        {
                            completedPath = buildResult.terminal.FindPath(stencilRoomEntity, Side.Right, out startCorner, out endCorner);
                        }
                    }
                    else
                    {
                        var path1 = buildResult.terminal.FindPath(stencilRoomEntity, Side.Left, out var startCorner, out var endCorner);
                        var path2 = buildResult.terminal.FindPath(stencilRoomEntity, Side.Right, out startCorner, out endCorner);
                        completedPath = path1.Count <= path2.Count ? path1 : path2;
                    }

                    // All path corners except the final one are appended to the stencil to close
                    // its polygon with existing corners.
                    for (var i = 0; i < completedPath.Count - 1; i++)
                    {
                        var corner = completedPath[i];
                        stencilRoomEntity.corners.Add((SerializableVector2)corner.position.ToV2());
                    }
                    
                    buildResult.terminal.MergeRoom(stencilRoomEntity, buildResult.terminal.content);
                    buildResult.terminal.UpdateAll();
                    break;
                case BuildingAlgorithm.SplitRoom:
                    // The room is split along the stencil and its terminal refreshed.
                    buildResult.room.terminal.SplitRoom(buildResult.room, stencilRoomEntity);
                    buildResult.room.terminal.UpdateAll();
                    break;
                case BuildingAlgorithm.UnionTerminals:
                    break;
            }
            
            NotifyUpdateListeners();
        }

        /// <summary>
        /// Returns the first wall found in both corners' wall lists, scanning corner1's walls in
        /// order; null when they share none.
        /// </summary>
        public IWall GetCommonWall(Corner corner1, Corner corner2)
        {
            for (var i = 0; i < corner1.walls.Count; i++)
            {
                var wall1 = corner1.walls[i];
                for (var j = 0; j < corner2.walls.Count; j++)
                {
                    var wall2 = corner2.walls[j];
                    if (wall1 == wall2)
                        return wall1;
                }
            }

            return null;
        }

        /// <summary>
        /// Redundant corners are removed from every terminal before listeners run, so they see the
        /// cleaned layout; an exception from a listener is logged rather than thrown and stops the
        /// remaining listeners of the multicast delegate.
        /// </summary>
        public void NotifyUpdateListeners()
        {
            foreach (var terminal in m_terminals)
            {
                terminal.RemoveAllRedundantCorners();
            }

            try
            {
                TerminalHasBeenUpdated?.Invoke();
            }
            catch (Exception e)
            {
                Debug.LogError($"Failed to update TerminalHasBeenUpdated listeners {e}");
            }
        }

        /// <summary>
        /// Returns a new list of every room, grouped by terminal in registration order.
        /// </summary>
        public List<Room> GetAllRooms()
        {
            var result = new List<Room>();

            foreach (var terminal in m_terminals)
            {
                result.AddRange(terminal.rooms);
            }

            return result;
        }

        /// <summary>
        /// Both end snaps must be room parts. The probe point is the midpoint for two points, else
        /// the second point; e.g. ends (0,0,0) and (10,0,0) give (5,0,0). Inside returns at the
        /// first shared room containing it; with Outside, commonRoom holds the last shared room
        /// tested.
        /// </summary>
        public CommonRoomRelation HasCommonRoom(List<SnappingInfo> snappingInfos, out Room commonRoom)
        {
            commonRoom = null;

            var firstRoomPart = snappingInfos.First().snappedObject as IRoomPart;

            if (firstRoomPart != null)
            {
                var lastRoomPart = snappingInfos.Last().snappedObject as IRoomPart;

                if (lastRoomPart != null)
                {
                    var lastRooms = firstRoomPart.rooms;
                    var lastRooms2 = lastRoomPart.rooms;
                    foreach (var otherRoom in lastRooms)
                    {
                        if (lastRooms2.Contains(otherRoom))
                        {
                            commonRoom = otherRoom;

                            Vector3 v3 = Vector3.zero;
                            if (snappingInfos.Count == 2)
                            {
                                v3 = Vector3.Lerp(snappingInfos[0].position, snappingInfos[1].position, 0.5f);
                            }
                            else
                            {
                                v3 = snappingInfos[1].position;
                            }

                            if (commonRoom.zone.shape.ContainsPoint(v3.ToV2(), PositionInPolygon.inPolygon))
                            {
                                return CommonRoomRelation.Inside;
                            }

                        }
                    }

                    if (commonRoom == null)
                        return CommonRoomRelation.NoCommonRoom;

                    return CommonRoomRelation.Outside;
                }
            }

            return CommonRoomRelation.NoCommonRoom;
        }

        /// <summary>
        /// Tries to merge into each registered terminal in order, stopping at the first success;
        /// only when none accepts is the new terminal registered and built.
        /// </summary>
        private bool BuildTerminal(Terminal newTerminal)
        {
            bool merged = false;
            //try to merge to terminals
            foreach (var terminal in m_terminals)
            {
                if (terminal.TryMergeWith(newTerminal))
                {
                    merged = true;
                    break;
                }
            }

            if (!merged)
                Build(newTerminal);

            return merged;
        }

        /// <summary>
        /// Unsnapped or null snapping info passes; otherwise the snapped object decides.
        /// </summary>
        protected ErrorResult CheckAngles(SnappingInfo snappingInfo, Data data, bool roadStart)
        {
            if (snappingInfo!=null && snappingInfo.isSnapped)
                return snappingInfo.snappedObject.CheckAngles(data, roadStart, false);

            return ErrorResult.NoError;
        }

        /// <summary>
        /// Every snapped object of every terminal is tested, the last error found is the one
        /// returned, and each callback hands that object's result back to EnumerateSnappedObjects.
        /// </summary>
        protected ErrorResult CheckIntersections(Data data, SnappingInfo startSnapping, SnappingInfo endSnapping)
        {
            var errorResult = ErrorResult.NoError;
            foreach (var terminal in m_terminals)
            {
                terminal.snappingHelper.EnumerateSnappedObjects(delegate(ISnappedObject snappedObject)
                {
                    var result = snappedObject.CheckIntersection(data, startSnapping, endSnapping);
                    if (result.error) errorResult = result;
                    return result;
                });
            }
            return errorResult;
        }

        public float GetSquareCost()
        {
            return m_globalSettingsManager.terminalSquareCost;
        }
        /// <summary>
        /// E.g. an area of 30 at a square cost of 10 gives 300.
        /// </summary>
        public float GetCost(float area)
        {
            var squareCost = GetSquareCost();
            return area * squareCost;
        }

        public void NewGame(GameSetup gameSetup)
        {
        }

        public void NewGameLoaded(GameSetup gameSetup)
        {
        }

        /// <summary>
        /// Each entity is prepared before being collected, and the new list replaces
        /// saveData.terminals.
        /// </summary>
        public void SaveGame(SaveData saveData)
        {
            var terminalEntities = new List<Terminal.TerminalEntity>();
            foreach (var terminal in m_terminals)
            {
                terminal.entity.PrepareToSave();
                terminalEntities.Add(terminal.entity);
            }

            saveData.terminals = terminalEntities;
        }

        /// <summary>
        /// Must run before LoadGame, otherwise loaded terminals would be added next to the old
        /// ones.
        /// </summary>
        public void PrepareToLoadGame()
        {
            foreach (var terminal in m_terminals)
            {
                terminal.Destroy(true);
            }

            m_terminals.Clear();
        }

        /// <summary>
        /// Terminals are rebuilt in saved order, which becomes their registration order.
        /// </summary>
        public void LoadGame(SaveData saveData)
        {
            foreach (var terminalEntity in saveData.terminals)
                Build(terminalEntity);
        }

        /// <summary>
        /// Loaded runs only after every terminal exists, then listeners are notified once.
        /// </summary>
        public void Loaded(SaveData saveData)
        {
            foreach (var terminal in m_terminals)
            {
                terminal.Loaded();
            }
            NotifyUpdateListeners();
        }

        public void HighlightCorners()
        {
            foreach (var corner in terminals.SelectMany(terminal => terminal.corners))
            {
                corner.SetColor(m_highlightedCornerColor);
            }
        }

        public void HideCornersHighlighting()
        {
            foreach (var corner in terminals.SelectMany(terminal => terminal.corners))
            {
                corner.SetColor(Color.white);
            }
        }

        /// <summary>
        /// Reads input with false, unlike CanBuild, which passes true.
        /// </summary>
        public InputManager.WorldInput GetWorldInput()
        {
            return m_inputManager.GetWorldInput(false);
        }

        /// <summary>
        /// Invoked by NotifyUpdateListeners after each Build(BuildResult) and after loading.
        /// </summary>
        public Action TerminalHasBeenUpdated;
    }
}
