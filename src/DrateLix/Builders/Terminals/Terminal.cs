/*
 * Manages one terminal as a graph: corners linked by walls, each wall knowing the rooms on its
 * sides, and each room a ring of corners. Edits such as merging a room in from saved positions,
 * splitting a room along a drawn path, joining rooms across a wall, and splitting or rejoining
 * walls keep the corner and wall lists, the corners' neighbour maps and the snapping helper in
 * step. The snapping helper turns a position into an existing corner, a point on a wall (then
 * split) or nothing (a new corner). UpdateShape walks the outer boundary to rebuild the outline
 * used for the roof, the ground and obstacles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Classes.Game.Builders.ConstructionBuilder.Additional;
using Pathfinding;
using DrateLix.ComponentModel;
using DrateLix.Game;
using DrateLix.Game.Zones;
using ExtensionMethods;
using Geometry;
using DrateLix.Structures;
using DrateLix.Utilities;
using UnityEngine;
using PathNode = Pathfinding.PathNode;
using Vector3 = UnityEngine.Vector3;

namespace DrateLix.Builders.Terminals {
    public class Terminal : ContentComponent<TerminalContent>, IShapedObject {
        /// <summary>
        /// Serializable snapshot of the terminal: its type plus one entity per room.
        /// </summary>
        [Serializable]
        public class TerminalEntity : GlobalEntity {
            public TypeId typeId;

            /// <summary>
            /// Forwards save preparation to each room entity in list order.
            /// </summary>
            public void PrepareToSave() {
                foreach (Room.RoomEntity roomEntity in rooms) {
                    roomEntity.PrepareToSave();
                }
            }

            public List<Room.RoomEntity> rooms = new List<Room.RoomEntity>();
        }

        public TerminalEntity entity {
            get {
                // Builds a new snapshot on each read, with room entities in the order of rooms.
                TerminalEntity terminalEntity = new TerminalEntity {
                    typeId = content.typeId
                };
                foreach (Room room in rooms) {
                    terminalEntity.rooms.Add(room.entity);
                }
                return terminalEntity;
            }
        }

        public TerminalBuilder builder;
        
        public List<Room> rooms = new List<Room>();
        /// <summary>
        /// All corners of the terminal; outerCorners holds only the boundary corners in walk order
        /// and is refilled by UpdateShape.
        /// </summary>
        public List<Corner> corners = new List<Corner>();
        public List<Corner> outerCorners = new List<Corner>();
        public List<IWall> walls = new List<IWall>();
        /// <summary>
        /// Holds every corner and wall passed to Register and is used to resolve positions to an
        /// existing corner or a point on a wall.
        /// </summary>
        public SnappingHelper snappingHelper = new SnappingHelper(true);
        /// <summary>
        /// Outline polygon rebuilt by UpdateShape; GetShape returns this same instance.
        /// </summary>
        public Shape shape = new Shape();

        private TerminalRoof m_terminalRoof;
        private TerminalRoof m_terminalRoofShadowFix;
        /// <summary>
        /// Reused result lists: GetConstructionTargets clears the previously returned list, and
        /// GetObstaclesForDestination clears and refills this one, so callers must not hold a
        /// returned list across calls.
        /// </summary>
        private List<IConstructionTarget> m_constructionTargets = new List<IConstructionTarget>();
        private List<IShapedObject>  m_obstacles = new List<IShapedObject>();
        private List<IConstructionObject> m_objects = new List<IConstructionObject>();
        public TerminalGround m_terminalGround;

        public TerminalContentProvider contentProvider;
        private ConstructionManager m_constructionManager;

        public Terminal(TerminalContent content, TerminalContentProvider contentProvider) : base(content) {
            this.contentProvider = contentProvider;
        }

        public enum VisualPart
        {
            Walls,
            Corners,
        }

        private static float m_foundationWidth = 10f;

        /// <summary>
        /// Floor-level profile of two vertices: with a width of 10 it spans x from -5 to 5 at
        /// height 0, with upward normals and u going from 0 to 1.
        /// </summary>
        private static readonly ExtrudeShape m_foundationExtrudeShape = new ExtrudeShape {
            vertices = new ExtrudeShape.Vertex[] {
                new ExtrudeShape.Vertex(new Vector2(-0.5f * m_foundationWidth, 0f), Vector3.up, 0f, 1f), new ExtrudeShape.Vertex(new Vector2(0.5f * m_foundationWidth, 0f), Vector3.up, 1f, 1f)
            }
        };

        /// <summary>
        /// The construction manager is resolved and subscribed here, and OnDestroy relies on it to
        /// unsubscribe. Roof and ground are picked at random from the configured content, and each
        /// part is skipped when none is configured.
        /// </summary>
        public override void Awake() {
            base.Awake();
            
            m_constructionManager = DependencyResolver.Get<ConstructionManager>();
            m_constructionManager.PrepareToRemoveObjectEvent += RemoveObjectEvent;
            m_constructionManager.PrepareToMoveObjectEvent += PrepareToMoveObjectEvent;
            
            if (content.roofs.Count > 0) {
                m_terminalRoof = content.roofs.Random().Create(gameObject.transform, 0, this, true);
            }
            if (content.grounds.Count > 0) {
                m_terminalGround = content.grounds.Random().Create(gameObject.transform, 0, this);
            }
            if (content.roofShadowFixContent != null) {
                m_terminalRoofShadowFix = content.roofShadowFixContent.Create(gameObject.transform, 0, this, false);
            }
        }

        /// <summary>
        /// Applies the current floor at once, so visibility is right before the first floor change.
        /// </summary>
        public override void Start() {
            base.Start();

            TerminalBuilderSetup.ActiveFloorHasChangedEvent += ActiveFloorHasChangedEvent;
            UpdateVisibility(TerminalBuilderSetup.floor);
        }

        /// <summary>
        /// Unsubscribes from every event joined in Awake and Start, then destroys the roof, ground,
        /// rooms, corners and walls and empties their lists. Walls are destroyed through the Wall
        /// type, so every IWall here is expected to be a Wall.
        /// </summary>
        public override void OnDestroy() {
            base.OnDestroy();

            m_constructionManager.PrepareToRemoveObjectEvent -= RemoveObjectEvent;
            m_constructionManager.PrepareToMoveObjectEvent -= PrepareToMoveObjectEvent;
            
            m_terminalRoof?.Destroy(true);
            m_terminalRoofShadowFix?.Destroy(true);
            m_terminalGround?.Destroy(true);
            foreach (Room room in rooms) {
                room.Destroy(true);
            }
            rooms.Clear();
            foreach (Corner corner in corners) {
                corner.Destroy(true);
            }
            corners.Clear();
            foreach (IWall wall in walls) {
                ((Wall) wall).Destroy(true);
            }
            
            walls.Clear();

            TerminalBuilderSetup.ActiveFloorHasChangedEvent -= ActiveFloorHasChangedEvent;
        }

        private void ActiveFloorHasChangedEvent(int floor) {
            UpdateVisibility(floor);
        }

        /// <summary>
        /// Positive floors activate the roof and show walls and corners, negative floors hide walls
        /// and corners, and floor 0 shows them. The roof is only ever activated here, never
        /// switched off.
        /// </summary>
        public void UpdateVisibility(int floor) {
            if (floor > 0) {
                m_terminalRoof?.gameObject.SetActive(true);
                foreach (IWall wall in walls) {
                    ((Wall) wall).gameObject.activeSelf = true;
                }
                foreach (Corner corner in corners) {
                    corner.gameObject.activeSelf = true;
                }
            } else if (floor < 0) {
                foreach (IWall wall in walls) {
                    ((Wall) wall).gameObject.activeSelf = false;
                }
                foreach (Corner corner in corners) {
                    corner.gameObject.activeSelf = false;
                }
            } else if (floor == 0) {
                foreach (IWall wall in walls) {
                    ((Wall) wall).gameObject.activeSelf = true;
                }
                foreach (Corner corner in corners) {
                    corner.gameObject.activeSelf = true;
                }
            }
        }

        protected virtual void Register(ISnappedObject snappedObject) {
            snappingHelper.Register(snappedObject);
        }

        protected virtual void Unregister(ISnappedObject snappedObject) {
            snappingHelper.Unregister(snappedObject);
        }

        /// <summary>
        /// Returns room floors for terminal placement, inner or outer walls by type, or all walls;
        /// any other value throws ArgumentOutOfRangeException.
        /// </summary>
        public List<IConstructionTarget> GetConstructionTargets(GameObjectInfo.PlacementDestination destinations) {
            m_constructionTargets.Clear();
            switch (destinations) {
                case GameObjectInfo.PlacementDestination.terminal:
                    m_constructionTargets = rooms.Select(room => room.roomFloor).ToList().ConvertAll(x => (IConstructionTarget) x);
                    break;
                case GameObjectInfo.PlacementDestination.innerWall:
                    m_constructionTargets = walls.Where(wall => wall.wallType == WallType.Inner)
                        .ToList().ConvertAll(x => x as IConstructionTarget);
                    break;
                case GameObjectInfo.PlacementDestination.outerWall:
                    m_constructionTargets = walls.Where(wall => wall.wallType == WallType.Outer)
                        .ToList().ConvertAll(x => x as IConstructionTarget);
                    break;
                case GameObjectInfo.PlacementDestination.allWalls:
                    m_constructionTargets = walls.ConvertAll(x => x as IConstructionTarget);
                    break;
                default: throw new ArgumentOutOfRangeException(nameof(destinations), destinations, null);
            }
            return m_constructionTargets;
        }

        /// <summary>
        /// Ground and apron placement collides with the terminal's whole outline; every other
        /// destination collides with its walls.
        /// </summary>
        public IEnumerable<IShapedObject> GetObstaclesForDestination(GameObjectInfo.PlacementDestination destinations) {
            m_obstacles.Clear();
            if (destinations.HasFlag(GameObjectInfo.PlacementDestination.groundAndApron)) {
                m_obstacles.Add(this);
            } else {
                m_obstacles.AddRange(walls.ConvertAll(x => x as IShapedObject));
            }
            return m_obstacles;
        }

        /// <summary>
        /// A new corner is registered for snapping, given a walls-mask path node at its position
        /// and watched for moves, so a built terminal rebuilds its outline when the corner moves.
        /// </summary>
        public Corner AddCorner(Vector3 position) {
            Corner corner = content.cornerContent.Create("Corner", gameObject.transform, position, terminal:this);
            corners.Add(corner);
            Register(corner);
            corner.terminal = this;
            PathNode pathNode = PathNode.Create(PathNode.Mask.Walls, position, PathNode.Type.Regular);
            corner.pathNode = pathNode;
            corner.positionHasBeenUpdated += CornerPositionHasBeenUpdated;
            return corner;
        }

        /// <summary>
        /// Takes the corner out of every room that lists it before dropping it from the terminal
        /// and the snapping helper, so no room keeps a destroyed corner.
        /// </summary>
        public void RemoveAndDestroyCorner(Corner corner) {
            foreach (Room room in corner.rooms) {
                room.Remove(corner);
            }
            corners.Remove(corner);
            Unregister(corner);
            corner.positionHasBeenUpdated -= CornerPositionHasBeenUpdated;
            corner.Destroy(true);
        }

        /// <summary>
        /// Moves before Build, or after Unregistered, do not rebuild the outline.
        /// </summary>
        private void CornerPositionHasBeenUpdated(Corner corner) {
            if (corner.terminal.isBuilt) {
                UpdateShape();
            }
        }

        public void UpdateAll() {
            UpdateShape();
            UpdateVisual();
        }

        /// <summary>
        /// Starts at the first outer wall's corner1 and follows NextCorner on the right side until
        /// the start comes round again, recording boundary corners and polygon points. The null
        /// start makes the first pass take startCorner. With no outer wall startCorner is null, the
        /// loop never runs, and roof and ground get an empty shape. After 999 corners it logs an
        /// error and returns without updating their meshes.
        /// </summary>
        public void UpdateShape() {
            shape.Clear();
            outerCorners.Clear();
            Corner startCorner = GetFirstOuterCorner();
            Corner currentCorner = null;
            int attemptCount = 1000;
            while (currentCorner != startCorner) {
                if (--attemptCount <= 0) {
                    Debug.LogError("max attempts has been reached");
                    return;
                }
                if (currentCorner == null) {
                    currentCorner = startCorner;
                }
                outerCorners.Add(currentCorner);
                shape.Add(currentCorner.position.ToV2());
                currentCorner = NextCorner(currentCorner, Side.Right);
            }

            m_terminalRoof?.UpdateMesh(shape);
            m_terminalRoofShadowFix?.UpdateMesh(shape);
            m_terminalGround?.UpdateMesh(shape);
        }

        private void UpdateVisual() {
            foreach (Corner corner in corners) {
                corner.UpdateMesh();
            }
            foreach (IWall wall in walls) {
                ((Wall) wall).UpdateMesh();
            }

            foreach (Room room in rooms) {
                room.UpdateVisual();
            }
            
            UpdateVisibility(TerminalBuilderSetup.floor);
        }
        
        /// <summary>
        /// Uses the first outer wall in list order, so the walk's start depends on insertion order;
        /// null when no wall is outer.
        /// </summary>
        private Corner GetFirstOuterCorner() {
            foreach (IWall wall in walls) {
                if (wall.wallType == WallType.Outer) {
                    return wall.corner1;
                }
            }
            return null;
        }

        /// <summary>
        /// A wall shared by two rooms is one object: if the corners are already linked, the
        /// existing wall is reused and only gains the room. A new wall gets a random outer-side
        /// material, is registered for snapping, enters both corners' neighbour maps and links
        /// their path nodes with the passenger mask.
        /// </summary>
        public IWall AddConnection(Room room, Corner corner1, Corner corner2) {
            if (!corner1.wallByNeighbour.TryGetValue(corner2, out IWall wall)) {
                wall = content.wall.Create(this, content.externalSideMaterials.Random(), corner1, corner2);
                Register((ISnappedObject)wall);
                
                corner1.Add(corner2, wall);
                corner2.Add(corner1, wall);
                corner1.pathNode.AddConnections(corner2.pathNode, PathNode.Mask.Passenger);
                walls.Add(wall);
            }
            room.Add(wall);
            wall.SetRoom(room);
            return wall;
        }

        /// <summary>
        /// Does nothing when the corners are not linked. With destroyWallIfEmpty false the wall
        /// stays in the graph even with no room, so a following AddConnection on the same corners
        /// picks it up again, as UnionRooms does when it moves walls between rooms.
        /// </summary>
        public void RemoveConnection(Room room, Corner corner1, Corner corner2, bool destroyWallIfEmpty = true) {
            if (corner1.wallByNeighbour.TryGetValue(corner2, out IWall wall)) {
                room.Remove(wall);
                if (destroyWallIfEmpty) {
                    RemoveWall(wall);
                }
            }
        }

        /// <summary>
        /// Only a wall that no room uses any more is removed; otherwise nothing happens.
        /// </summary>
        private void RemoveWall(IWall wall) {
            if (wall.rooms.Count == 0) {
                walls.Remove(wall);
                wall.corner1.Remove(wall.corner2);
                wall.corner2.Remove(wall.corner1);
                ISnappedObject snappedObject = wall as ISnappedObject;
                if (snappedObject != null) {
                    Unregister(snappedObject);
                }
                wall.Destroy();
            }
        }

        /// <summary>
        /// Rebuilds each room of the other terminal here from its saved entity and content, then
        /// has the builder destroy the other terminal; it always returns true.
        /// </summary>
        public bool TryMergeWith(Terminal terminal) {
            foreach (Room room in terminal.rooms) {
                MergeRoom(room);
            }
            
            builder.DestroyTerminal(terminal);
            return true;
        }

        /// <summary>
        /// Each room is a child game object of the terminal with a random inner-side material and
        /// floor from the given content.
        /// </summary>
        private Room NewRoom(TerminalContent terminalContent, int floorIndex) {
            var roomGameObject = new ComponentModel.GameObject("Room", transform);
            return roomGameObject.AddComponent(new Room(
                terminal:this, 
                floorIndex,
                terminalContent.internalSideMaterials.Random(), 
                terminalContent.floors.Random()
                ));
        }

        /// <summary>
        /// Recreates a room from saved corner positions at height 0. An existing corner found by
        /// snapping is reused. A position on a wall gets a new corner that splits that wall in
        /// every room sharing it. An open position gets a new corner. Duplicate positions are only
        /// logged. Once the room is closed and built, corners left between parallel walls without
        /// holes are merged away.
        /// </summary>
        public void MergeRoom(Room.RoomEntity roomEntity, TerminalContent terminalContent) {
            Room room = NewRoom(terminalContent, roomEntity.floor);
            List<SerializableVector2> serializableVector2List = new HashSet<SerializableVector2>(roomEntity.corners).Distinct().ToList();
            if (serializableVector2List.Count != roomEntity.corners.Count) {
                Debug.LogError("Duplicated corners in the same room");
            }
            foreach (SerializableVector2 serializableVector2 in serializableVector2List) {
                var v3 = ((Vector2)serializableVector2).ToV3(0f);
                SnappingInfo snappingInfo = snappingHelper.SnapToNearest(position:v3);
                if (snappingInfo != null && snappingInfo.isSnapped) {
                    Corner corner = snappingInfo.snappedObject as Corner;
                    if (corner != null) {
                        if (!room.corners.Contains(corner)) {
                            room.Add(corner);
                        } else {
                            Debug.LogError("Duplicated corners during merging room");
                        }
                    } else {
                        Wall wall = snappingInfo.snappedObject as Wall;
                        if (wall != null) {
                            Corner newCorner = AddCorner(snappingInfo.position);
                            SplitWall(wall, newCorner, out IWall _, out IWall _);
                            room.Add(newCorner);
                        }
                    }
                } else {
                    Corner newCorner = AddCorner(v3);
                    room.Add(newCorner);
                }
            }
            room.CompleteRoom();
            room.Build();
            
            Add(room);
            RemoveAllRedundantCorners();
        }

        public void MergeRoom(Room room) {
            MergeRoom(room.entity, room.terminal.content);
        }
        
        /// <summary>
        /// Refills the zones of a room made by a split or a union. Each hole in the new room's
        /// walls becomes a zone from its actor's human-route bounds. Each floor-placed decoration
        /// of the old room whose position lies inside the new room's zone is copied over with its
        /// shape.
        /// </summary>
        private static void RegisterInNewRoom(Room room, Room oldRoom) {
            //all objects to zone
            foreach (var item in room.walls.SelectMany(wall => wall.holes)) {
                var actor = ActorsManager.Get(item.Key);
                var shape = actor.gameObject.GetComponent<ObjectBoundsShape>().GetShape(ShapeLayer.HumanRoute);
                room.AddZone(new Zone(shape, item.Key), false);
            }
            
            //all decorations to zone
            foreach (var item in oldRoom.zone.holes) {
                var actor = ActorsManager.Get(item.Key);
                if (actor.GetComponent<CreationManager>().objectInfo.placementDestination == GameObjectInfo.PlacementDestination.terminal &&
                    room.zone.ContainsPoint(actor.transform.position.ToV2())) {
                    room.AddZone(new Zone(item.Value.shape, item.Key), false);
                }
            }
        }
        
        //when destination point is not cross area of the room
        public void SplitRoom(Room room, Room.RoomEntity roomEntity) {
            //get corners
            SnappingInfo snappingInfo1 = snappingHelper.SnapToNearest(position: roomEntity.GetCornerPosition(0, contentProvider.floorHeight));
            // The entity is a path drawn across the room. Its first and last points are snapped to
            // the boundary, splitting walls where they land. Their indices are read before the old
            // room goes, which happens without removing corners, walls or the terminal and without
            // an outline update, since the new rooms reuse them. Each new room takes one arc of
            // the old ring between the two ends plus the path, reversed for the first so each ring
            // closes.
            Corner corner1 = ProceedSplitting(snappingInfo1);

            SnappingInfo snappingInfo2 =snappingHelper.SnapToNearest(position: roomEntity.GetCornerPosition(roomEntity.corners.Count - 1, contentProvider.floorHeight));
            Corner corner2 = ProceedSplitting(snappingInfo2);
            
            //find items index
            int corner1Index = room.corners.IndexOf(corner1);
            int corner2Index = room.corners.IndexOf(corner2);

            //remove
            DestroyRoom(room, removeEmptyContainers:false, updateShape:false);

            //new room
            Room newRoom1 = NewRoomAfterSplitting(room, corner1Index, corner2Index, roomEntity, true);
            Room newRoom2 = NewRoomAfterSplitting(room, corner2Index, corner1Index, roomEntity, false);
            
            //move all content to the new rooms
            RegisterInNewRoom(newRoom1, room);
            RegisterInNewRoom(newRoom2, room);
            
            builder.NotifyUpdateListeners();
        }

        /// <summary>
        /// Joins the two rooms on either side of the wall, which must have exactly two. The run of
        /// walls between junction corners is removed and its inner corners destroyed. The smaller
        /// room's remaining corners and walls then move into the larger one, which survives; on
        /// equal areas the first room survives.
        /// </summary>
        public void UnionRooms(Wall wall) {
            List<Corner> path = GetWallPath(wall);
            Room first = wall.rooms[0];
            Room second = wall.rooms[1];

            Room roomWithMinimalArea = null;
            Room roomWithMaximalArea = null;
            if (second.area <= first.area) {
                roomWithMaximalArea = first;
                roomWithMinimalArea = second;
            } else {
                roomWithMaximalArea = second;
                roomWithMinimalArea = first;
            }

            //remove walls
            for (int i = 0; i < path.Count - 1; i++) {
                // Each segment loses both of its rooms, so RemoveConnection destroys it.
                Corner pathCorner = path[i];
                Corner corner2 = path[i + 1];
                RemoveConnection(roomWithMinimalArea, pathCorner, corner2);
                RemoveConnection(roomWithMaximalArea, pathCorner, corner2);
            }

            //remove corners
            for (int i = 1; i < path.Count - 1; i++) {
                // Path ends are junctions and stay; only corners strictly inside the run are
                // destroyed.
                var corner = path[i];
                roomWithMaximalArea.Remove(corner);
                roomWithMinimalArea.Remove(corner);
                RemoveAndDestroyCorner(corner);
            }

            Corner startCorner = path[0];
            Corner endCorner = path[path.Count - 1];
            
            int startSplitIndex = roomWithMaximalArea.IndexToSplit(startCorner, endCorner);
            int endSplitIndex = roomWithMinimalArea.IndexToSplit(startCorner, endCorner);

            Corner startCornerForMinimalArea = roomWithMinimalArea.corners[endSplitIndex];
            Corner endCornerForMinimalArea = roomWithMaximalArea.corners[startSplitIndex];
            // Corners that the larger room lacks are inserted one after another, starting just
            // after the smaller room's split corner as it sits in the larger room's list.
            int indexAfter = roomWithMaximalArea.corners.IndexOf(roomWithMinimalArea.corners[endSplitIndex]) + 1;
            int index = endSplitIndex;
            Corner corner1 = startCornerForMinimalArea;
            int attemptCount = 1000;
            // Walks the smaller room's ring from its split corner back round to it, for at most
            // 999 steps. Each wall is detached from the smaller room without being destroyed, and
            // AddConnection then finds it through the corners and gives it to the larger room, so
            // the wall objects are kept.
            while (--attemptCount > 0 && (index = roomWithMinimalArea.GetNextIndex(index)) != endSplitIndex) {
                if (attemptCount <= 1) {
                    Debug.LogError("max iterations has been reached");
                }
                Corner corner2 = roomWithMinimalArea.corners[index];
                if (!roomWithMaximalArea.corners.Contains(corner2)) {
                    roomWithMaximalArea.Insert(corner2, indexAfter++);
                }
                
                RemoveConnection(roomWithMinimalArea, corner1, corner2, false);
                AddConnection(roomWithMaximalArea, corner1, corner2);
                corner1 = corner2;
            }

            // Removing the run can leave an end with just two collinear walls; such a corner is
            // merged away, otherwise its mesh is refreshed for its new walls.
            if (IsWallsParallel(startCornerForMinimalArea)) {
                RemoveCornerAndUnionSideWalls(startCornerForMinimalArea);
            } else {
                startCornerForMinimalArea.UpdateMesh();
            }
            if (IsWallsParallel(endCornerForMinimalArea)) {
                RemoveCornerAndUnionSideWalls(endCornerForMinimalArea);
            } else {
                endCornerForMinimalArea.UpdateMesh();
            }
            rooms.Remove(roomWithMinimalArea);
            roomWithMinimalArea.Destroy(false);
            roomWithMaximalArea.UpdateVisual();
            UpdateShape();
            
            RegisterInNewRoom(roomWithMaximalArea, roomWithMinimalArea);
            builder.NotifyUpdateListeners();
        }

        /// <summary>
        /// Adds the old room's corners strictly between currentIndex and endIndex, then the path's
        /// points, reversed when inverseDirection is set. A path point that snaps to a corner
        /// reuses it. Anything else, including a snap onto a wall, gets a new corner at the path
        /// point without a wall split.
        /// </summary>
        private Room NewRoomAfterSplitting(Room room, int currentIndex, int endIndex, Room.RoomEntity roomEntity,
            bool inverseDirection) {
            Room newRoom = NewRoom(content, room.floor);
            while ((currentIndex = room.GetNextIndex(currentIndex)) != endIndex) {
                newRoom.Add(room.corners[currentIndex]);
            }
            Room.RoomEntity newEntity = new Room.RoomEntity {
                corners = new List<SerializableVector2>(roomEntity.corners),
                floor = roomEntity.floor
            };
            if (inverseDirection) {
                newEntity.Reverse();
            }
            for (int index = 0; index < newEntity.corners.Count; index++) {
                Corner corner = snappingHelper.SnapToNearest(position: newEntity.GetCornerPosition(index, contentProvider.floorHeight))
                    .snappedObject as Corner;
                if (corner != null) {
                    newRoom.Add(corner);
                } else {
                    corner = AddCorner(newEntity.GetCornerPosition(index, contentProvider.floorHeight));
                    newRoom.Add(corner);
                }
            }
            newRoom.CompleteRoom();
            newRoom.Build();
            Add(newRoom);
            newRoom.UpdateVisual();
            return newRoom;
        }
        
        /// <summary>
        /// Snaps both ends as SplitRoom does, then walks from the last end with NextCorner on the
        /// given side until the first end is reached. The list holds the corners after corner2 up
        /// to and including corner1, without corner2 itself. It stops after the 1000th step with an
        /// error logged.
        /// </summary>
        public List<Corner> FindPath(Room.RoomEntity roomEntity, Side side, out Corner corner1, out Corner corner2) {
            //get corners
            SnappingInfo snappingInfo1 = snappingHelper.SnapToNearest(position: roomEntity.GetCornerPosition(0, contentProvider.floorHeight));
            corner1 = ProceedSplitting(snappingInfo1);

            SnappingInfo snappingInfo2 =snappingHelper.SnapToNearest(position: roomEntity.GetCornerPosition(roomEntity.corners.Count - 1, contentProvider.floorHeight));
            corner2 = ProceedSplitting(snappingInfo2);

            List<Corner> path = new List<Corner>();
            bool end = false;
            Corner currentCorner = corner2;
            int attemptCount = 1000;
            while (!end) {
                if (--attemptCount <= 0) {
                    end = true;
                    Debug.LogError("max attempts has been reached");
                }

                Corner nextCorner = NextCorner(currentCorner, side);
                path.Add(nextCorner);

                if (nextCorner == corner1) {
                    end = true;
                } else {
                    currentCorner = nextCorner;
                }
            }
            Debug.Log($"find path length {path.Count}");
            return path;
        }

        /// <summary>
        /// A corner is returned as it is. A wall is split at the snapped point and the new corner
        /// returned, with the wall and wereSplit reported so the caller can merge the corner back
        /// out. An unsnapped result gives null.
        /// </summary>
        private Corner GetOrCreateCornerPrivate(SnappingInfo snappingInfo, out IWall fromWall, out bool wereSplit) {
            fromWall = null;
            wereSplit = false;
            
            if (snappingInfo.isSnapped) {
                if (snappingInfo.snappedObject is Corner corner) {
                    return corner;
                }
                if (snappingInfo.snappedObject is Wall wall) { 
                    fromWall = wall;
                    Corner newCorner = SplitWall(wall, snappingInfo.position, out IWall _, out IWall _);
                    wereSplit = true;
                    return newCorner;
                }
            }
            return null;
        }
        
        /// <summary>
        /// Points on walls become temporary corners, and those corners are merged back out before
        /// every return that follows a wall lookup. A wall directly joining the two corners ends
        /// the search at once. Otherwise the walk starts at the end point, adds its original wall
        /// when one was split, and follows NextCorner on the left, adding each step's wall, until
        /// it reaches a corner within 0.01 of the start point.
        /// </summary>
        public List<IWall> FindWallPathImmutable(Vector3 from, Vector3 to) {
            SnappingInfo snappingInfo1 = snappingHelper.SnapToNearest(position: from);
            Corner corner1 = GetOrCreateCornerPrivate(snappingInfo1, out IWall wallOnCorner1, out bool wasSplitCorner1);

            SnappingInfo snappingInfo2 =snappingHelper.SnapToNearest(position: to);
            Corner corner2 = GetOrCreateCornerPrivate(snappingInfo2, out IWall wallOnCorner2, out bool wasSplitCorner2);

            List<IWall> wallPath = new List<IWall>();

            if (corner1 == corner2) {
                // if corners are same, there is exact wall to which is point attached, 
                // there is no need of path
                if (snappingInfo1.snappedObject is Wall wall) {
                    wallPath.Add(wall);
                    return wallPath;
                }
            } else {
                // if corners are different, there can be already path that attaches wall points
                // the method GetOrCreateCornerPrivate has split a wall so sometimes there can be path
                IWall wall = builder.GetCommonWall(corner1, corner2);
                if (wall != null) {
                    wallPath.Add(wall);
                    if (wasSplitCorner1) {
                        RemoveCornerAndUnionSideWalls(corner1);
                    }
                    if (wasSplitCorner2) {
                        RemoveCornerAndUnionSideWalls(corner2);
                    }
                    return wallPath;
                }
            }
            
            
            

            if (wallOnCorner2 != null) {
                wallPath.Add(wallOnCorner2);
            }

            bool end = false;
            Corner currentCorner = corner2;
            int attemptCount = 1000;
            while (!end) {
                if (--attemptCount <= 0) {
                    end = true;
                    Debug.LogError("max attempts has been reached");
                }

                Corner nextCorner = NextCorner(currentCorner, Side.Left);
                IWall commonWall = builder.GetCommonWall(currentCorner, nextCorner);
                wallPath.Add(commonWall);

                if (Vector3.Distance(nextCorner.position, corner1.position) < 0.01f) {
                    end = true;
                } else {
                    currentCorner = nextCorner;
                }
            }

            if (wasSplitCorner1) {
                RemoveCornerAndUnionSideWalls(corner1);
            }
            if (wasSplitCorner2) {
                RemoveCornerAndUnionSideWalls(corner2);
            }
            Debug.Log($"find path length {wallPath.Count}");
            return wallPath;
        }

        /// <summary>
        /// Picks the first neighbour, in the corner's own order, whose wall is not shared by two
        /// rooms and has a room on the given side as seen from this corner towards the neighbour;
        /// returns null when none fits. The lambda ignores its parameter, so the test is HasRoom on
        /// a wall with at least one room.
        /// </summary>
        public Corner NextCorner(Corner corner, Side side = Side.Left) {
            foreach (Corner neighbour in corner.neighbours) {
                IWall wall = corner.wallByNeighbour[neighbour];
                if (wall.rooms.Count != 2) {
                    if (wall.rooms.Any(wallRoom => wall.HasRoom(corner, neighbour, side))) {
                        return neighbour;
                    }
                }
            }
            return null;
        }
        
        /// <summary>
        /// A wall of ignoreRoom counts even when shared, and the room on its right side must be
        /// some other room; GetRoomUnderPoint walks with it.
        /// </summary>
        private Corner NextOuterCorner(Corner corner, Room ignoreRoom) {
            foreach (Corner neighbour in corner.neighbours) {
                IWall wall = corner.wallByNeighbour[neighbour];
                if (wall.rooms.Contains(ignoreRoom) || wall.rooms.Count != 2) {
                    if (wall.rooms.Any(wallRoom => wall.HasRoom(corner, neighbour, Side.Right) && wall.GetRoom(corner, neighbour, Side.Right) != ignoreRoom)) {
                        return neighbour;
                    }
                }
            }
            return null;
        }

        
        /// <summary>
        /// Like GetOrCreateCornerPrivate, but it accepts a null result and does not report the
        /// split; unsnapped input gives null.
        /// </summary>
        private Corner ProceedSplitting(SnappingInfo snappingInfo) {
            Corner corner = null;
            if (snappingInfo != null && snappingInfo.isSnapped) {
                if (snappingInfo.snappedObject is Corner corner1) {
                    corner = corner1;
                } else if (snappingInfo.snappedObject is Wall wall1) {
                    corner = AddCorner(snappingInfo.position);
                    SplitWall(wall1, corner, out IWall _, out IWall _);
                }
            }
            return corner;
        }

        public Corner SplitWall(IWall wall, Vector3 position, out IWall wall1, out IWall wall2) {
            Corner newCorner = AddCorner(position);
            
            SplitWall(wall, newCorner, out wall1, out wall2);
            return newCorner;
        }
        
        /// <summary>
        /// Inserts an existing corner into the wall in every room that has it; the room list is
        /// copied because RemoveConnection changes wall.rooms. The old wall is destroyed once the
        /// last room has let go of it. Later rooms' AddConnection calls find the halves made for
        /// the first room through the corners and share them. The out walls come from the last pass
        /// and stay null when the wall had no rooms.
        /// </summary>
        public void SplitWall(IWall wall, Corner newCorner, out IWall wall1, out IWall wall2) {
            wall1 = null;
            wall2 = null;
            List<Room> wallRooms = new List<Room>(wall.rooms);
            for (int i = 0; i < wallRooms.Count; i++) {
                Room room = wallRooms[i];
                RemoveConnection(room, wall.corner1, wall.corner2, true);
                int indexToSplit = room.IndexToSplit(wall.corner1, wall.corner2);
                room.Insert(newCorner, indexToSplit);
                wall1 = AddConnection(room, wall.corner1, newCorner);
                wall2 = AddConnection(room, newCorner, wall.corner2);
                wall1.SetRoom(room);
                wall2.SetRoom(room);
                wall1.UpdateMesh();
            }
        }

        /// <summary>
        /// True only for a corner with exactly two walls, neither with holes, whose angles match
        /// after rounding to two decimals and taking them modulo 180: 90 and 270 both give 90, so
        /// opposite-facing walls on one line count as parallel.
        /// </summary>
        public bool IsWallsParallel(Corner corner) {
            if (corner.walls.Count == 2) {
                if (corner.walls[0].holesAmount <= 0 && corner.walls[1].holesAmount <= 0) {
                    IWall wall1 = corner.walls[0];
                    IWall wall2 = corner.walls[1];
                    return Math.Abs(Math.Round(wall1.lineData.angle, 2) % 180 - Math.Round(wall2.lineData.angle, 2) % 180) <= 0.01f;
                }
            }
            return false;
        }

        /// <summary>
        /// Does nothing while loading and expects exactly two neighbours. In each room on the first
        /// wall, both walls and the corner are removed and a single wall links the two neighbours;
        /// then the corner is destroyed. The room list is copied because RemoveConnection changes
        /// it.
        /// </summary>
        public void RemoveCornerAndUnionSideWalls(Corner corner) {
            if (Global.isLoading) {
                return;
            }
            List<Corner> neighbourCornerList = corner.neighbourByWall.Values.ToList();
            Corner corner1 = neighbourCornerList[0];
            Corner corner2 = neighbourCornerList[1];
            foreach (Room room in new List<Room>(corner.wallByNeighbour[corner1].rooms)) {
                RemoveConnection(room, corner, corner1);
                RemoveConnection(room, corner, corner2);
                room.Remove(corner);
                AddConnection(room, corner1, corner2);
            }
            
            RemoveAndDestroyCorner(corner);
        }

        public void Add(Room room) {
            rooms.Add(room);
        }

        public void Remove(Room room, bool removeEmptyContainers = true) {
            // The ring wraps: with corners A, B and C the edges are A-B, B-C and C-A.
            for (int i = 0; i < room.corners.Count; i++) {
                Corner corner1 = room.corners[i];
                Corner corner2 = room.corners[(i + 1) % room.corners.Count];

                // Remove connection between corners
                RemoveConnection(room, corner1, corner2, removeEmptyContainers);
            }
            
            // Update the corners (and their connections), maybe some corners have no connections more
            for (int i = 0; i < room.corners.Count; i++) {
                // Corners left with no walls are destroyed only when empty containers may go;
                // corners other rooms still use get new meshes.
                Corner corner = room.corners[i];
                if (corner.neighbourByWall.Count == 0) {
                    if (removeEmptyContainers) {
                        RemoveAndDestroyCorner(corner);
                    }
                } else {
                    corner.UpdateMesh();
                }
            }

            rooms.Remove(room);
            
            // Removing the last room tears the whole terminal down through the builder.
            if (removeEmptyContainers && rooms.Count == 0) {
                builder.UnregisterAndDestroy(this);
            }
        }

        public void DestroyRoom(Room room, bool removeEmptyContainers = true, bool updateShape = true) {
            Remove(room, removeEmptyContainers);
            room.Destroy(true);
            if (updateShape) {
                UpdateShape();
            }
        }

        public Room GetRoomUnderPoint(Vector3 unsnappedPoint) {
            foreach (Room room in rooms) {
                // A room qualifies only if its height equals the point's y exactly and its polygon
                // contains the point; rooms with any holed wall or with no outer wall are skipped.
                // A room whose walls are all outer is returned at once, and any other room must
                // pass the boundary walk below.
                if (room.transform.position.y == unsnappedPoint.y) {

                    // if one of the walls of room has hole, room will count as invalid
                    bool hasHole = false;
                    foreach (IWall wall in room.walls) {
                        if (wall.holesAmount > 0) {
                            hasHole = true;
                            break;
                        }
                    }
                    if (hasHole) {
                        continue;
                    }

                    if (room.zone.shape.ContainsPoint(unsnappedPoint.ToV2(), PositionInPolygon.inPolygon)) {
                        int outerWallsCount = room.walls.Count(wall => wall.wallType == WallType.Outer);
                        // if there are no any outer walls it is incorrect room, so we skip it
                        if (outerWallsCount == 0) {
                            continue;
                        }
                        if (outerWallsCount == room.walls.Count) {
                            return room;
                        } else {
                            // Enumerable.First throws when no outer wall touches a corner with
                            // more than two walls.
                            IWall outerWallWithBifurcation = room.walls
                                .First(wall => wall.wallType == WallType.Outer && (wall.corner1.walls.Count > 2 || wall.corner2.walls.Count > 2));
                            Corner startCorner = null;
                            // When both ends are junctions, the room's corner at the split
                            // position between them is used; otherwise the end that is a junction.
                            if (outerWallWithBifurcation.corner1.walls.Count > 2 && outerWallWithBifurcation.corner2.walls.Count > 2) {
                                int index = room.IndexToSplit(outerWallWithBifurcation.corner1, outerWallWithBifurcation.corner2);
                                startCorner = room.corners[index];
                            } else {
                                startCorner = outerWallWithBifurcation.corner1.walls.Count > 2 ? outerWallWithBifurcation.corner1 : outerWallWithBifurcation.corner2;
                            }

                            // Find all outer corners from shape
                            Corner currentCorner = null;
                            int attemptCount = 1000;
                            // The walk must count off exactly this many distinct corners. With 8
                            // outer terminal corners and a room of 5 walls, 3 of them outer, it is
                            // 8 + 2 - 3 = 7. A walk that ends at a repeated corner, the start or
                            // the limit with any other count rejects the room.
                            int checkCount = outerCorners.Count + (room.walls.Count - outerWallsCount) - outerWallsCount;
                            var innerCornersOfRoom = new List<Corner>();
                            while (currentCorner != startCorner) {
                                if (--attemptCount <= 0) {
                                    Debug.LogError("max attempts has been reached");
                                    break;
                                }
                                if (currentCorner == null) {
                                    currentCorner = startCorner;
                                }

                                currentCorner = NextOuterCorner(currentCorner, room);
                                if (innerCornersOfRoom.Contains(currentCorner)) {
                                    // the break means that a corner has already been added
                                    // the corner will never be the startCorner as startCorner is outer
                                    // so there is no need to check attempt count
                                    break;
                                }
                                innerCornersOfRoom.Add(currentCorner);
                                checkCount--;
                            }
                            
                            if (checkCount == 0) {
                                return room;
                            }
                        }
                    }
                }
            }
            return null;
        }

        private void UpdateTerminalShape() {
            shape = new Shape(new List<Vector2>());
        }
        
        public void AddObject(IConstructionObject constructionObject) {
        }

        /// <summary>
        /// Removes the object's zone from every room, then merges redundant corners whether or not
        /// a zone was found; listeners hear of it only when a zone was removed.
        /// </summary>
        private void RemoveObjectEvent(ObjectEditor objectEditor, ulong id) {
            bool objectIsRemoved = false;
            foreach (Room room in rooms) {
                if (room.RemoveZone(id)) {
                    objectIsRemoved = true;
                }
            }

            RemoveAllRedundantCorners();
            if (objectIsRemoved) {
                builder.NotifyUpdateListeners();
            }
        }

        /// <summary>
        /// A move is handled as removal of the object from its old place.
        /// </summary>
        private void PrepareToMoveObjectEvent(ObjectEditor objectEditor, ulong id, bool isUpgrading) {
            RemoveObjectEvent(objectEditor, id);
        }

        /// <summary>
        /// Iterates a copy because merging destroys corners. Where is lazy, so each corner is
        /// tested against the graph as earlier merges in the same pass left it. Skipped while
        /// loading.
        /// </summary>
        public void RemoveAllRedundantCorners() {
            if (Global.isLoading) {
                return;
            }
            foreach (Corner corner in new List<Corner>(corners).Where(corner => IsPossibleToUnionWallsOnCorner(corner))) {
                RemoveCornerAndUnionSideWalls(corner);
            }
        }
        
        public bool IsPossibleToUnionWallsOnCorner(Corner corner) {
            return IsWallsParallel(corner) && !CheckIfCornerWallsHaveHoles(corner);
        }

        private bool CheckIfCornerWallsHaveHoles(Corner corner) {
            if (corner != null) {
                foreach (IWall wall in corner.walls) {
                    if (wall.holesAmount > 0) {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Mask and async are ignored: every layer gets the same outline instance.
        /// </summary>
        public Shape GetShape(ShapeLayer mask, bool async = false) {
            return shape;
        }

        public Shape[] GetShapes(ShapeLayer mask, bool async = false) {
            return new[] { GetShape(mask, async) };
        }

        public IEnumerator<Shape> GetShapesEnumerator(ShapeLayer mask, bool async = false) {
            yield return GetShape(mask, async);
        }

        public bool IsShapeObjectFor(UnityEngine.GameObject gameObject) {
            return false;
        }

        public ShapeLayer ObstacleForLayer(GameObjectInfo.PlacementDestination objectInfoPlacementDestination) {
            return ShapeLayer.Default;
        }

        /// <summary>
        /// Set by Build and cleared by Unregistered; while false, corner moves do not rebuild the
        /// outline.
        /// </summary>
        private bool m_built;
        public bool isBuilt
        {
            get
            {
                return m_built;
            }
        }

        public void Build() {
            m_built = true;
            UpdateAll();
            UpdateVisibility(TerminalBuilderSetup.floor);
        }

        public void Unregistered() {
            m_built = false;
        }

        /// <summary>
        /// Lets each room finish loading, then rebuilds meshes and visibility; the outline is not
        /// rebuilt here.
        /// </summary>
        public void Loaded() {
            foreach (var room in rooms) {
                room.Loaded();
            }
            UpdateVisual();
        }

        /// <summary>
        /// Follows walls from corner through corners with at most two walls, at each step taking a
        /// wall that has room on the given side, and stops at a junction with more than two walls,
        /// which is included. If no wall matches, currentCorner stays put and only the 999-step
        /// limit ends the loop.
        /// </summary>
        private List<Corner> GetWallPath(Corner corner, Room room, Side side) {
            int attemptCount = 1000;
            Corner currentCorner = corner;
            List<Corner> wallPath = new List<Corner>();
            wallPath.Add(corner);
            while (--attemptCount > 0) {
                if (currentCorner.walls.Count > 2) {
                    break;
                }
                foreach (IWall wall in currentCorner.walls) {
                    Corner nextCorner = currentCorner.neighbourByWall[wall];
                    if (wall.GetRoom(currentCorner, nextCorner, side) == room) {
                        wallPath.Add(nextCorner);
                        currentCorner = nextCorner;
                        break;
                    }
                }
            }
            return wallPath;
        }
        
        /// <summary>
        /// Returns the ordered run of corners holding the wall, from junction to junction. For
        /// A-b-c-d-e-F with junctions A and F and the wall c-d, the start walk gives c, b, A,
        /// reversed to A, b, c, and the end walk gives d, e, F, so the path is A, b, c, d, e, F.
        /// </summary>
        public List<Corner> GetWallPath(IWall wall) {
            List<Corner> path = new List<Corner>();

            Room firstRoom = wall.rooms[0];
            Side firstSide = wall.GetSide(firstRoom);
            Corner startCorner = firstSide == Side.Left ? wall.corner1 : wall.corner2;
            Corner endCorner = firstSide == Side.Left ? wall.corner2 : wall.corner1;


            List<Corner> wallPathForStartCorner = GetWallPath(startCorner, firstRoom, Side.Right);
            List<Corner> wallPathForEndCorner = GetWallPath(endCorner, firstRoom, Side.Left);
            wallPathForStartCorner.Reverse();
            path.AddRange(wallPathForStartCorner);
            path.AddRange(wallPathForEndCorner);
            
            return path;
        }

        public List<HighlightData> GetHighlightedData(IWall wall) {
            return GetHighlightedData(GetWallPath(wall));
        }

        /// <summary>
        /// Alternates corner and wall entries along the path and ends with the last corner, so n
        /// corners give 2n - 1 entries; the path must not be empty, as Last throws on it.
        /// </summary>
        public List<HighlightData> GetHighlightedData(List<Corner> path) {
            List<HighlightData> data = new List<HighlightData>();
            for (int i = 0; i < path.Count - 1; i++) {
                var corner = path[i];
                var nextCorner = path[i + 1];
                var cornerHighlightedObject = corner.gameObject.GetComponent<HighlightedObject>();
                data.Add(new HighlightData(cornerHighlightedObject.mesh, cornerHighlightedObject.localToWorldMatrix));
                var wallHighlightedObject = (corner.wallByNeighbour[nextCorner] as Wall).gameObject.GetComponent<HighlightedObject>();
                data.Add(new HighlightData(wallHighlightedObject.mesh, wallHighlightedObject.localToWorldMatrix));
            }
            var lastCornerHighlightedObject = path.Last().gameObject.GetComponent<HighlightedObject>();
            data.Add(new HighlightData(lastCornerHighlightedObject.mesh, lastCornerHighlightedObject.localToWorldMatrix));

            return data;
        }
    }
}
