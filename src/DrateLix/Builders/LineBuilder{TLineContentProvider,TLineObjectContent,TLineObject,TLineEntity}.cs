/*
 * Keeps the set of line objects in a scene and the intersections that join them. It snaps
 * endpoints through one shared SnappingHelper, checks whether a line may be placed, and builds and
 * registers line objects. It keeps path-node connections in step as lines are split, merged,
 * removed or loaded. Build snaps both ends, registers the object and attaches it to intersections,
 * either existing ones or new ones, then splits a line it landed on or unions it with a matching
 * neighbour. Temporary preview intersections, kept per snapped line, show a junction while a line
 * is being drawn. While a save is loading, intersection refreshes are held back and then run once
 * for every intersection.
 */
using Geometry;
using Pathfinding;
using DrateLix.Structures;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DrateLix.Builders {
    /// <summary>
    /// Generic over the content provider, the content type, the line object type and its entity
    /// type. The constraints tie the content provider to the matching content, so
    /// GetContentByTypeId yields content whose Create makes the line object.
    /// </summary>
    public abstract class LineBuilder<TLineContentProvider, TLineObjectContent, TLineObject, TLineEntity> : LineBuilder,
    IDataProvider<LineIntersection>,
    ILineBuilder<TLineContentProvider, TLineObjectContent, TLineObject, TLineEntity>,
    ILineBuilder,
    ISaveData
        where TLineContentProvider : LineContentProvider<TLineObjectContent>
        where TLineObjectContent : LineObjectContent
        where TLineObject : LineObject
        where TLineEntity : LineObject.LineObjectEntity {
        /// <summary>
        /// Supplies content per TypeId, the intersection template used for both real and preview
        /// intersections, path-node connection handling, removal spans, border points and the union
        /// rule.
        /// </summary>
        [SerializeField]
        private TLineContentProvider m_contentProvider;

        /// <summary>
        /// This list and the id dictionary below describe the same set and change together only
        /// through AddLineObjectToList, RemoveLineObjectFromList and ClearLineObjectList.
        /// </summary>
        protected List<TLineObject> m_lineObjects = new List<TLineObject>();
        protected Dictionary<ulong, TLineObject> m_lineObjectsById = new Dictionary<ulong, TLineObject>();
        /// <summary>
        /// Real intersections, created by CreateLineIntersection and dropped by
        /// RemoveLineIntersection; GetData hands out this same list.
        /// </summary>
        protected List<LineIntersection> m_lineIntersections = new List<LineIntersection>();

        /// <summary>
        /// Preview intersections keyed by the line object the cursor is snapped onto, so each line
        /// has at most one. They are made from the intersection template without Init or a name and
        /// never enter m_lineIntersections. ResetIntersection destroys them.
        /// </summary>
        public Dictionary<LineObject, LineIntersection> m_tempIntersections = new Dictionary<LineObject, LineIntersection>();

        /// <summary>
        /// Shared by every snap in this builder. BuildPrivate sets isLoading on it for the length
        /// of a build and then puts the old value back.
        /// </summary>
        private SnappingHelper snappingHelper = new SnappingHelper(true);

        /// <summary>
        /// Suffixes for the generated LineObject_N and LineIntersection_N names; Clear sets both
        /// back to 0, so names restart after a clear.
        /// </summary>
        private int m_lineObjectIndex = 0;
        private int m_lineIntersectionIndex = 0;

        /// <summary>
        /// The red removal preview, an unregistered object made by Create; RemoveHighlighting
        /// destroys it and sets this back to null.
        /// </summary>
        private TLineObject m_currentLineObject;

        /// <summary>
        /// True only inside LoadGame, where it makes UpdateIntersection return at once so that each
        /// intersection is refreshed a single time after all lines exist.
        /// </summary>
        private bool m_isLoading;


        public TLineContentProvider contentProvider => m_contentProvider;
        LineContentProvider ILineBuilder.contentProvider => m_contentProvider;
        public List<TLineObject> lineObjects => m_lineObjects;

        GameObject ILineBuilder.gameObject => base.gameObject;

        /// <summary>
        /// The registered line found under the cursor by the last HighlightObjectsUnderPoint;
        /// CreateRemoveHighlightingForPosition starts from it.
        /// </summary>
        private TLineObject m_removeLineObject = null;

        /// <summary>
        /// When null, CheckIntersectionWithBlockers reports no error at all.
        /// </summary>
        [HideInInspector]
        public List<Blocker> blockerObjects = null;

        /// <summary>
        /// Raised by Union before the shared intersection is removed; the events below are raised
        /// by Split, Union, RemoveLine and AddLineConnections after their structural changes.
        /// </summary>
        public LineIntersectionRemoved LineIntersectionRemovedEvent { get; set; }
        public LineObjectSplited LineObjectSplitedEvent { get; set; }
        public LineObjectsMerged LineObjectsMergedEvent { get; set; }
        public LineObjectRemoved LineObjectRemovedEvent { get; set; }
        public LineObjectAdded LineObjectAddedEvent { get; set; }
        public LineUpdated LineUpdatedEvent { get; set; }

        /// <summary>
        /// Child transforms created in Awake under this builder's transform.
        /// </summary>
        protected Transform m_linesContainer;
        protected Transform m_intersectionsContainer;

        /// <summary>
        /// Creates the two child containers and refreshes the content provider, so content lookups
        /// work before any line is built.
        /// </summary>
        protected override void Awake() {
            base.Awake();

            m_linesContainer = new GameObject("Lines").transform;
            m_linesContainer.transform.SetParent(transform);

            m_intersectionsContainer = new GameObject("Intresections").transform;
            m_intersectionsContainer.transform.SetParent(transform);

            contentProvider.Refresh();
        }

        /// <summary>
        /// Activator picks a TLineEntity constructor that takes (p0, p1, typeId, embedded) in that
        /// order. An entity type without such a public constructor throws at run time.
        /// </summary>
        public TLineEntity CreateEntity(TypeId typeId, Vector3 p0, Vector3 p1, bool embeded = false) {
            return Activator.CreateInstance(typeof(TLineEntity), p0, p1, typeId, embeded) as TLineEntity;
        }

        /// <summary>
        /// The Create overloads only make the object from its content. They do not name it,
        /// register it or attach intersections, which is why the removal preview can use them.
        /// </summary>
        public virtual TLineObject Create(TypeId typeId, Vector3 p0, Vector3 p1, bool embedded = false) {
            var entity = CreateEntity(typeId, p0, p1, embedded);
            return Create(entity);
        }

        public virtual TLineObject Create(TLineEntity entity) {
            var content = contentProvider.GetContentByTypeId(entity.typeId);
            return Create(content, entity);
        }

        public virtual TLineObject Create(TLineObjectContent content, TLineEntity entity) {
            return content.Create(entity) as TLineObject;
        }

        /// <summary>
        /// Same as Build(entity) after wrapping the points and type into a new entity.
        /// </summary>
        public virtual TLineObject Build(TypeId typeId, SerializableVector3 start, SerializableVector3 end, bool embedded = false) {
            var entity = CreateEntity(typeId, start, end, embedded);
            return Build(entity);
        }

        public virtual TLineObject Build(TLineEntity lineEntity) {
            return BuildPrivate(lineEntity);
        }

        /// <summary>
        /// Both ends are snapped with the helper's isLoading forced on, and the entity's endpoints
        /// are then replaced by the snapped positions. AddLineConnections may hand back a different
        /// object when the new line was unioned with a neighbour. The union has already called
        /// LateInit on that object, so textures and LateInit are applied here only when the
        /// original object survived.
        /// </summary>
        protected virtual TLineObject BuildPrivate(TLineEntity entity) {
            var content = contentProvider.GetContentByTypeId(entity.typeId);
            var data = new LineData(entity.p0, entity.p1, entity.typeId, content.sizes);
            bool isLoadingOld = snappingHelper.isLoading;
            snappingHelper.isLoading = true;
            var start = SnapToNearest(data, data.targetLine.p0);
            var end = SnapToNearest(data, data.targetLine.p1);
            // A zero-length snap onto one object only logs; the build goes on with equal
            // endpoints.
            if (start.isSnapped && end.isSnapped
                && start.snappedObject == end.snappedObject && start.position == end.position) {
                Debug.LogError("start and end positions of the road are the same");
            }
            snappingHelper.isLoading = isLoadingOld;
            entity.p0 = start.position;
            entity.p1 = end.position;

            // The name roadObject2 is the object after connections, which may be the merged result
            // rather than the one just created.
            var roadObject = CreateAndRegister(entity);
            var roadObject2 = AddLineConnections(roadObject, start, end);
            if (roadObject == roadObject2) {
                roadObject.ApplyRegularTextures();
                roadObject.LateInit();
            } else {
                roadObject = roadObject2;
            }
            return roadObject;
        }

        /// <summary>
        /// Swaps in the new type's content while keeping the current endpoints. It then points both
        /// end intersections at this object again and refreshes their meshes, junctions, attached
        /// line meshes and cursors.
        /// </summary>
        public void ChangeType(TLineObject lineObject, TypeId newType) {
            var content = contentProvider.GetContentByTypeId(newType);
            lineObject.ChangeContent(content, new LineData(lineObject.entity.p0, lineObject.entity.p1, newType, content.sizes));

            (lineObject.intersection1 as LineIntersection).ChangeLineObject(lineObject as LineObject);
            (lineObject.intersection2 as LineIntersection).ChangeLineObject(lineObject as LineObject);

            UpdateIntersection(lineObject.intersection1 as LineIntersection);
            UpdateIntersection(lineObject.intersection2 as LineIntersection);
        }

        /// <summary>
        /// Converts the raw endpoints into an entity and registers it like the overload below.
        /// </summary>
        protected virtual TLineObject CreateAndRegister(
                    TypeId typeId, SerializableVector3 start, SerializableVector3 end, bool embeded = false) {
            return CreateAndRegister(CreateEntity(typeId, start, end, embeded));
        }

        /// <summary>
        /// Names, links, initialises and lists the object and applies regular textures, but
        /// attaches no intersections. Callers must follow with AddConnections and LateInit.
        /// </summary>
        protected virtual TLineObject CreateAndRegister(TLineEntity entity) {
            var lineObject = Create(entity);
            // The post-increment gives names LineObject_0, LineObject_1 and so on; the counter
            // resets only in Clear.
            lineObject.name = "LineObject_" + m_lineObjectIndex++;
            lineObject.manager = this;
            lineObject.Init();
            AddLineObjectToList(lineObject);
            lineObject.ApplyRegularTextures();
            return lineObject;
        }

        #region IntersectionManager implementation

        /// <summary>
        /// Shows a preview of a line being drawn. Each end snapped to a real intersection gets the
        /// stencil data added to that intersection's mesh. Each end snapped onto a line gets a
        /// preview intersection that splits that line at the snap point. Ends snapped to anything
        /// else, or to nothing, are left alone. The stencil object is refreshed once at the end.
        /// </summary>
        public void UpdateIntersection(TLineObject stencilLineObject, LineData stencilData, SnappingInfo snappingInfo1, SnappingInfo snappingInfo2) {
            // Both ends at one point would give a zero-length stencil, so nothing is previewed.
            if (snappingInfo1.position == snappingInfo2.position) {
                return;
            }
            if (stencilLineObject != null) {
                stencilLineObject.manager = this;
            }

            // The two switch blocks below do the same work, one for each end of the stencil.
            switch (snappingInfo1.snappedObject) {
                case LineIntersection roadIntersection:
                    roadIntersection.stencylLineData = stencilData;
                    roadIntersection.UpdateMesh();
                    UpdateRoadCursorsOnIntersection(roadIntersection);
                    RegenerateLineMeshes(roadIntersection);

                    stencilLineObject?.UpdateCursorForIntersection(roadIntersection.position, true);
                    break;

                case LineObject roadObject:
                    LineIntersection fakeIntersection1;
                    // Reuses the preview already kept for this line, so moving the cursor along
                    // one line does not pile up intersections.
                    if (!m_tempIntersections.TryGetValue(roadObject, out fakeIntersection1)) {
                        fakeIntersection1 = contentProvider.lineIntersection.Create(snappingInfo1.position);
                    }
                    fakeIntersection1.manager = this;
                    m_tempIntersections[roadObject] = fakeIntersection1;
                    UpdateFakeIntersection(fakeIntersection1, stencilLineObject, stencilData, roadObject, snappingInfo1);

                    // This runs after UpdateFakeIntersection set 23 on the same sub-intersections,
                    // so the value that remains is 22.
                    if (fakeIntersection1.subIntersections.Count > 0) {
                        foreach (var subIntersection in fakeIntersection1.subIntersections[0]) {
                            subIntersection.renderQueueOffset = 22;
                        }
                    }
                    break;
            }

            switch (snappingInfo2.snappedObject) {
                case LineIntersection roadIntersection:
                    roadIntersection.stencylLineData = stencilData;
                    roadIntersection.UpdateMesh();
                    UpdateRoadCursorsOnIntersection(roadIntersection);
                    RegenerateLineMeshes(roadIntersection);

                    stencilLineObject?.UpdateCursorForIntersection(roadIntersection.position, true);
                    break;

                case LineObject roadObject:
                    LineIntersection fakeIntersection2;
                    if (!m_tempIntersections.TryGetValue(roadObject, out fakeIntersection2)) {
                        fakeIntersection2 = contentProvider.lineIntersection.Create(snappingInfo2.position);
                    }
                    fakeIntersection2.manager = this;
                    m_tempIntersections[roadObject] = fakeIntersection2;
                    UpdateFakeIntersection(fakeIntersection2, stencilLineObject, stencilData, roadObject, snappingInfo2);

                    if (fakeIntersection2.subIntersections.Count > 0) {
                        foreach (var subIntersection in fakeIntersection2.subIntersections[0]) {
                            subIntersection.renderQueueOffset = 22;
                        }
                    }
                    break;
            }

            stencilLineObject?.UpdateDataAndMesh();
        }

        /// <summary>
        /// Rebuilds a preview intersection from scratch. It uses the stencil data plus two halves
        /// of the snapped line, each running from one of that line's endpoints to the snap
        /// position, which makes the line look split there. If either half fails isValid, the
        /// intersection is left reset with no data and the cursor is not updated.
        /// </summary>
        private void UpdateFakeIntersection(LineIntersection lineIntersection, LineObject stencilLineObject, LineData stencilData,
                                            LineObject lineObject, SnappingInfo snappingInfo) {
            lineIntersection.Reset();
            var data1 = new LineData(lineObject.entity.p0, snappingInfo.position, lineObject.typeId,
                                     lineObject.content.sizes);
            var data2 = new LineData(lineObject.entity.p1, snappingInfo.position, lineObject.typeId,
                                     lineObject.content.sizes);
            if (!data1.targetLine.isValid() || !data2.targetLine.isValid()) {
                return;
            }
            lineIntersection.AddData(stencilData);
            lineIntersection.AddData(data1);
            lineIntersection.AddData(data2);
            lineIntersection.UpdateMesh();
            if (lineIntersection.subIntersections.Count > 0) {
                foreach (var subIntersection in lineIntersection.subIntersections[0]) {
                    subIntersection.renderQueueOffset = 23;
                }
            }
            stencilLineObject?.UpdateCursorForIntersection(snappingInfo.position, true);
        }

        /// <summary>
        /// Undoes a preview from UpdateIntersection for one end. A real intersection loses its
        /// stencil data and is redrawn, and the passed data is reset to the intersection's
        /// position. A preview on a line is reset, removed from m_tempIntersections and destroyed.
        /// A null snapped object does nothing.
        /// </summary>
        public void ResetIntersection(TLineObject lineObject, LineData data, ISnappedObject snappedObject) {
            if (snappedObject == null) {
                return;
            }

            switch (snappedObject) {
                case LineIntersection roadIntersection:
                    data.Reset(roadIntersection.position);
                    roadIntersection.stencylLineData = null;
                    roadIntersection.UpdateMesh();
                    UpdateRoadCursorsOnIntersection(roadIntersection);
                    RegenerateLineMeshes(roadIntersection);

                    lineObject?.UpdateCursorForIntersection(roadIntersection.position, false);
                    break;

                case LineObject roadObject:
                    if (m_tempIntersections.TryGetValue(roadObject, out var lineIntersection)) {
                        lineIntersection.Reset();
                        lineObject?.UpdateCursorForIntersection(lineIntersection.position, false);

                        m_tempIntersections.Remove(roadObject);
                        lineIntersection.Destroy();
                    }
                    break;
            }
        }

        /// <summary>
        /// Scans every real intersection except the given one and stops at the first overlap. The
        /// cheap distance gate is four times this intersection's maxSize. With maxSize 3, only
        /// intersections within 12 units reach the polygon test on their biggest advanced polygons.
        /// </summary>
        public bool CheckIntersectionsCollision(LineIntersection lineIntersection) {
            foreach (var anotherLineIntersection in m_lineIntersections) {
                if (lineIntersection != anotherLineIntersection) {
                    var maxDist = (lineIntersection.maxSize + lineIntersection.maxSize) * 2.0f;
                    if (Vector3.Distance(lineIntersection.position, anotherLineIntersection.position) <= maxDist) {
                        var v1 = anotherLineIntersection.GetBiggestAdvancedPolygon();
                        var v2 = lineIntersection.GetBiggestAdvancedPolygon();

                        if (Utils.IsPolygonsIntersects(v1, v2)) {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Checks the preview intersection kept for this line; a line without a preview never
        /// collides.
        /// </summary>
        public bool CheckIntersectionsCollision(LineObject lineObject) {
            if (m_tempIntersections.TryGetValue(lineObject, out var lineIntersection)) {
                return CheckIntersectionsCollision(lineIntersection);
            }
            return false;
        }
        #endregion

        #region Snapping

        /// <summary>
        /// Objects must be registered here to be found by SnapToNearest and visited by
        /// CheckIntersections.
        /// </summary>
        public virtual void Register(ISnappedObject snappedObject) {
            snappingHelper.Register(snappedObject);
        }

        public virtual void Unregister(ISnappedObject snappedObject) {
            snappingHelper.Unregister(snappedObject);
        }

        /// <summary>
        /// Both overloads hand HandleAuxiliaryIntersection to the helper as the callback that picks
        /// one result from the candidate list.
        /// </summary>
        public virtual SnappingInfo SnapToNearest(Data data, Vector3 position, List<ISnappedObject> ignoreObjects = null,
                                          SnappingInfo startSnappingInfo = null, bool secondIteration = false
                                         ) {
            return snappingHelper.SnapToNearest(data, position, HandleAuxiliaryIntersection, ignoreObjects, startSnappingInfo,
                                                secondIteration);
        }

        public virtual SnappingInfo SnapToNearest(TypeId typeId, Data data, Vector3 position,
                                          List<ISnappedObject> ignoreObjects = null, bool snappedToAngle = false) {
            return snappingHelper.SnapToNearest(typeId, data, position, HandleAuxiliaryIntersection, ignoreObjects, snappedToAngle);
        }

        /// <summary>
        /// Picks one candidate. A null or empty list gives null. For the auxiliary snapping type it
        /// first tries a crossing of two auxiliary lines. Failing that, it looks at the leading run
        /// of candidates whose neighbouring distances differ by no more than 0.1 and keeps the one
        /// whose line p0 is nearest the position. Every other type, and any case those steps leave
        /// unresolved, takes the first candidate.
        /// </summary>
        private SnappingInfo HandleAuxiliaryIntersection(TypeId typeId, List<SnappingInfo> snappingInfos, Vector3 position) {
            if (snappingInfos?.Count > 0) {
                if (typeId == AuxiliaryLine.kSnappingTypeId) {
                    if (HandleAuxiliaryIntersection(snappingInfos, position, out var newSnapping)) {
                        return newSnapping;
                    }

                    // Fix for geometry of the AuxiliaryLines and their width. If we want to snap end and we have several nearest spnapping points
                    // We should prefer snapping point that closer to the end
                    // Otherwise auxiliary constructor can be stuck in loop with different sizes in begin and end
                    if (snappingInfos.Count >= 2) {
                        float minDis = float.MaxValue;
                        int validIndex = -1;
                        // With distances 1.00, 1.05 and 1.50, pair (0,1) is compared; at i = 1 the
                        // gap 0.45 exceeds 0.1 and the loop stops. The result is whichever of the
                        // first two lines has its p0 nearer the position.
                        for (int i = 0; i < snappingInfos.Count - 1; i++) {
                            if (Math.Abs(snappingInfos[i].distance - snappingInfos[i + 1].distance) > 0.1f) {
                                break;
                            }
                            var first = snappingInfos[i].snappedObject as AuxiliaryLine;
                            var second = snappingInfos[i + 1].snappedObject as AuxiliaryLine;
                            var distanceToFirst = Vector3.Distance(first.line.p0, position);
                            var distanceToSecond = Vector3.Distance(second.line.p0, position);
                            float dist;
                            int valid;
                            if (distanceToFirst < distanceToSecond) {
                                valid = i;
                                dist = distanceToFirst;
                            } else {
                                valid = i + 1;
                                dist = distanceToSecond;
                            }
                            if (dist < minDis) {
                                minDis = dist;
                                validIndex = valid;
                            }
                        }
                        if (validIndex >= 0) {
                            return snappingInfos[validIndex];
                        }
                    }
                }
                return snappingInfos[0];
            }
            return null;
        }

        /// <summary>
        /// Tries every pair of auxiliary candidates. Nearly parallel pairs are skipped. A crossing
        /// point counts only when it lies within the reach set below. Among the crossings that
        /// count, it keeps the one with the smallest sum of distances from each line's p0 to the
        /// crossing. Fewer than two candidates give false.
        /// </summary>
        private bool HandleAuxiliaryIntersection(List<SnappingInfo> snappingInfos, Vector3 position, out SnappingInfo newSnapping) {
            newSnapping = null;
            if (snappingInfos.Count < 2) {
                return false;
            }
            float minDistance = Single.MaxValue;
            float minDistance2 = Single.MaxValue;
            AuxiliaryLine minLine1 = null;
            AuxiliaryLine minLine2 = null;
            Vector3 minPoint = Vector3.zero;
            bool valid = false;
            for (int i = 0; i < snappingInfos.Count - 1; i++) {
                var snapping1 = snappingInfos[i];
                for (int j = i + 1; j < snappingInfos.Count; j++) {
                    var snapping2 = snappingInfos[j];
                    var line1 = snapping1.snappedObject as AuxiliaryLine;
                    var line2 = snapping2.snappedObject as AuxiliaryLine;
                    // Angles are rounded to 2 decimals and taken mod 180 before comparing. For
                    // example, 10.004 and 190.5 become 10.0 and 10.5, differ by 0.5 and are
                    // skipped as parallel.
                    if (Math.Abs(Math.Round(line1.line.angle, 2) % 180d - Math.Round(line2.line.angle, 2) % 180d) <= 1d) {
                        continue;
                    }
                    Vector3 intersectionPoint;
                    if (Utils.CheckIntersections(line1.line, line2.line, out intersectionPoint)) {
                        var distance = Vector3.Distance(intersectionPoint, position);
                        var width = Math.Max(line1.content.width, line2.content.width);
                        // The reach is the larger width, halved when both lines are CursorIntersection. With
                        // widths 4 and 2 the reach is 2 if both are CursorIntersection, and 4 otherwise.
                        var halfWidthOfOneEnd = (int)line1.content.type == (int)line2.content.type && (int)line1.content.type == (int)AuxiliarySnappingType.CursorIntersection ? width / 2f : width;
                        if (distance <= halfWidthOfOneEnd) {

                            // minDistance starts at MaxValue, so the first crossing always passes.
                            // Say the best so far has distance 0.5 and sum 8. A crossing at 0.55
                            // with sum 6 replaces it. A crossing at 0.7 is ignored, however small
                            // its sum.
                            if (distance - minDistance < 0.1f) {
                                var distAfterMin = Vector3.Distance(line1.line.p0, intersectionPoint);
                                var distBeforeMin = Vector3.Distance(line2.line.p0, intersectionPoint);
                                var newDist = distAfterMin + distBeforeMin;
                                if (minDistance2 > newDist) {
                                    valid = true;
                                    minDistance = distance;
                                    minDistance2 = newDist;
                                    minPoint = intersectionPoint;
                                    minLine1 = line1;
                                    minLine2 = line2;
                                }
                            }
                        }
                    }
                }
            }
            if (valid) {
                // The result is written into one static shared intersection, so each successful
                // call moves it and replaces its lines. An earlier SnappingInfo that points at it
                // then sees the new crossing.
                AuxiliaryIntersection.sharedIntersection.position = minPoint;
                AuxiliaryIntersection.sharedIntersection.Setup(this, minLine1, minLine2);
                newSnapping = new SnappingInfo(AuxiliaryIntersection.sharedIntersection,
                                               new SnapResult(true, ErrorResult.NoError, minPoint), minPoint, minDistance);
                return true;
            } else {
                newSnapping = null;
                return false;
            }
        }

        /// <summary>
        /// Sending LineHasBeenConnectedMessage to check if the path nodes are connected
        /// </summary>
        protected void SendMessageIfNeeded(LineObject lineObject, SnappingInfo info, bool connected) {
            // Only a LineConnectionPoint whose combinedWith lists this line's type is told about
            // the connection or disconnection.
            if (info == null || info.snappedObject == null) {
                return;
            }

            LineConnectionPoint roadPoint = null;
            if (info.snappedObject.snappingTypeId == LineIntersection.kSnappingTypeId) {
                // snapping to intersection could mean that road was snapped
                // with both ends to intersection -> getting point again
                var newSnapping = SnapToNearest(LineConnectionPoint.kSnappingTypeId, lineObject.data, info.position);
                // The point is used only if the re-snap lands on exactly the same position as the
                // intersection snap.
                if (newSnapping != null && newSnapping.snappedObject != null && newSnapping.position == info.position) {
                    roadPoint = newSnapping.snappedObject as LineConnectionPoint;
                }
            } else {
                roadPoint = info.snappedObject as LineConnectionPoint;
            }

            if (roadPoint && roadPoint.combinedWith.Contains(lineObject.typeId)) {
                if (connected) {
                    roadPoint.LineHasBeenConnected();
                } else {
                    roadPoint.LineHasBeenDisconnected();
                }
            }
        }

        /// <summary>
        /// Returns whichever of p0 and p1 is nearer the intersection; a tie goes to p1. With the
        /// intersection at 0 and points 4 and 6, it returns 4.
        /// </summary>
        protected Vector3 GetClosestPointToIntersection(LineIntersection roadIntersection, Vector3 p0, Vector3 p1) {
            var dist0 = Vector3.Distance(roadIntersection.position, p0);
            var dist1 = Vector3.Distance(roadIntersection.position, p1);
            return dist0 < dist1 ? p0 : p1;
        }

        #endregion

        #region Can build & intersections

        /// <summary>
        /// Checks a line without building it. It uses the type's sizes, snaps both raw endpoints
        /// and runs CanBuild. Unlike BuildPrivate, it leaves the helper's isLoading as it is.
        /// </summary>
        public ErrorResult CanBePlaced(TypeId typeId, SerializableVector3 start, SerializableVector3 end) {
            var content = contentProvider.GetContentByTypeId(typeId) as LineObjectContent;
            var data = new LineData(start, end, typeId, content.sizes);
            var startSnapping = SnapToNearest(data, start);
            var endSnapping = SnapToNearest(data, end);
            return CanBuild(data, startSnapping, endSnapping);
        }

        /// <summary>
        /// Blockers are checked first. An unsnapped start is always accepted; a snapped start
        /// passes on the snap's own error result.
        /// </summary>
        public ErrorResult CanStart(LineData data, SnappingInfo startSnapping) {
            var error = CheckIntersectionWithBlockers(data);
            if (error.error) {
                return error;
            }
            if (!startSnapping.snapResult.isSnapped) {
                return ErrorResult.NoError;
            }
            return startSnapping.snapResult.errorResult;
        }

        /// <summary>
        /// The checks run in a fixed order and the first error wins: start snap, end snap, minimum
        /// length, start angle, end angle, blockers, then crossings with registered objects. For
        /// example, ends 0.8 apart with minSize 1 give TooShortDistanceError even if a blocker also
        /// overlaps.
        /// </summary>
        private ErrorResult CanBuild(LineData data, SnappingInfo startSnapping, SnappingInfo endSnapping) {
            var error = startSnapping.snapResult.errorResult;
            if (error.error) {
                return error;
            }
            error = endSnapping.snapResult.errorResult;
            if (error.error) {
                return error;
            }

            // The length is measured between snapped positions, not the raw ones, so snapping can
            // make a line too short.
            if (Vector3.Distance(startSnapping.position, endSnapping.position) < data.minSize) {
                return new ErrorResult(true, BuilderErrors.TooShortDistanceError);
            }

            error = CheckAngles(startSnapping, data, true);
            if (error.error) {
                return error;
            }

            error = CheckAngles(endSnapping, data, false);
            if (error.error) {
                return error;
            }

            error = CheckIntersectionWithBlockers(data);
            if (error.error) {
                return error;
            }

            error = CheckIntersections(data, startSnapping, endSnapping);
            if (error.error) {
                return error;
            }

            return ErrorResult.NoError;
        }

        /// <summary>
        /// A null or unsnapped end passes. A snapped end lets the snapped object judge the angle,
        /// with its third argument always false here.
        /// </summary>
        protected ErrorResult CheckAngles(SnappingInfo snappingInfo, LineData data, bool roadStart) {
            return snappingInfo?.isSnapped == true
                ? snappingInfo.snappedObject.CheckAngles(data, roadStart, false)
                : ErrorResult.NoError;
        }

        /// <summary>
        /// Each registered snapped object tests the line against both snaps. result keeps the most
        /// recent error assigned to it, and each check's outcome is also returned to the helper's
        /// enumeration.
        /// </summary>
        protected ErrorResult CheckIntersections(LineData data, SnappingInfo startSnapping, SnappingInfo endSnapping) {
            var result = ErrorResult.NoError;

            // Check all the objects that we can snap to.
            // That means every road object and intersection that was added to ISnappingManager in builders.
            snappingHelper.EnumerateSnappedObjects(snappedObject => {
                var checkError = snappedObject.CheckIntersection(data, startSnapping, endSnapping);
                if (checkError.error) {
                    result = checkError;
                }
                return checkError;
            });

            return result;
        }

        #endregion

        #region Set and build lineObject up

        /// <summary>
        /// Builds the removal preview for the point, cuts the preview's span out of the line under
        /// it, then drops the preview. Returns false when no removable line was found, and in that
        /// case nothing is removed.
        /// </summary>
        public virtual bool RemoveRoadNearPoint(SerializableVector3 point) {
            var highlightedObject = CreateRemoveHighlightingForPosition(point, ref m_currentLineObject);
            // The preview object supplies the span to cut; the highlighted registered line is the
            // object actually removed.
            RemoveObject(m_currentLineObject, highlightedObject);
            RemoveHighlighting();

            return highlightedObject != null;
        }

        /// <summary>
        /// Refreshes the preview for the cursor and remembers the target line; the preview's
        /// renderQueueOffset is raised to 50. Returns whether a removable line is under the point.
        /// </summary>
        public virtual bool HighlightObjectsUnderPoint(Vector3 point) {
            m_removeLineObject = CreateRemoveHighlightingForPosition(point, ref m_currentLineObject);
            if (m_currentLineObject != null) {
                m_currentLineObject.renderQueueOffset = 50;
            }
            return m_removeLineObject != null;
        }

        /// <summary>
        /// Snaps with the plain line type and no data. Embedded lines and misses clear the preview.
        /// A new red glow preview, with its first layer switched off, is built only when none
        /// exists or the type changed. Otherwise the existing one is reused and reshaped to the
        /// span the content provider chooses for removal around the snap point.
        /// </summary>
        private TLineObject CreateRemoveHighlightingForPosition(Vector3 currentPosition, ref TLineObject roadObject) {
            var newRemoveTarget = m_removeLineObject;

            var res = SnapToNearest(LineObject.kSnappingTypeId, null, currentPosition);
            var r = res?.isSnapped == true ? res.snappedObject as TLineObject : null;
            if (r != null && !r.entity.embedded) {
                if (roadObject == null || roadObject.typeId != r.typeId) {
                    RemoveHighlighting();
                    roadObject = Create(r.typeId, res.position, res.position);
                    roadObject.ApplyGlowTextures();
                    roadObject.SetRedMaterialColor();
                    roadObject.layers[0].active = false;
                }

                var line = contentProvider.GetLineToRemove(r.data, res.position);

                newRemoveTarget = r;
                roadObject.UpdateDataAndMesh(line.p0, line.p1);
            } else {
                newRemoveTarget = null;
                RemoveHighlighting();
            }
            return newRemoveTarget;
        }

        /// <summary>
        /// Both ends of the preview are snapped before RemoveLine changes the scene, so connection
        /// points that were at those ends can still be told they were disconnected. Afterwards,
        /// additional layers are hidden on every line.
        /// </summary>
        private void RemoveObject(TLineObject lineObject, TLineObject removedPart) {
            if (lineObject != null) {
                SoundManager.mainAudio.PlaySound("Play_Bulldoze_Road");
                var p0Snapping = SnapToNearest(lineObject.data, lineObject.data.targetLine.p0);
                var p1Snapping = SnapToNearest(lineObject.data, lineObject.data.targetLine.p1);
                RemoveLine(removedPart, lineObject.data.targetLine.p0, lineObject.data.targetLine.p1);
                SendMessageIfNeeded(lineObject, p0Snapping, false);
                SendMessageIfNeeded(lineObject, p1Snapping, false);
                ShowAdditionalLayers(false);
            }
        }

        public void RemoveHighlighting() {
            if (m_currentLineObject != null) {
                m_currentLineObject.Destroy();
                m_currentLineObject = null;
            }
        }

        /// <summary>
        /// Removes the span between from and to out of a line that has two intersections. Whatever
        /// lies between an intersection and the span is rebuilt as a new line with a fresh
        /// intersection at the cut. The removed line is then detached, and intersections left with
        /// exactly two lines are unioned or refreshed. A line with no intersections only logs.
        /// </summary>
        public virtual void RemoveLine(TLineObject lineObject, Vector3 from, Vector3 to) {
            TypeId typeId = lineObject.typeId;

            if (lineObject.intersections.Count == 0) {
                Debug.LogError("No intersections for line object");
                return;
            }

            var intersection1 = lineObject.intersections[0];
            var intersection2 = lineObject.intersections[1];

            // Each end intersection is matched to the nearer cut point. For a line from 0 to 10
            // with span 4 to 6, p0 is 4 and p1 is 6, so the remnants run 0 to 4 and 6 to 10.
            // Removing 0 to 10 leaves no remnants.
            var p0 = GetClosestPointToIntersection(intersection1, from, to);
            var p1 = GetClosestPointToIntersection(intersection2, from, to);

            contentProvider.RemovePathNodeConnections(intersection1, intersection2);

            // The object is destroyed here but is still listed on both intersections until the
            // detach calls further down.
            RemoveAndDestroy(lineObject);

            LineObjectRemovedEvent?.Invoke(lineObject);


            // Recreate or delete parts of road which were removed partially

            if (intersection1.position != p0) {
                var roadObject = CreateAndRegister(typeId, intersection1.position, p0, lineObject.entity.embedded);
                var intersection = CreateLineIntersection(p0);

                AddConnections(roadObject, intersection, intersection1);
                UpdateIntersection(intersection);

                roadObject.LateInit();
            }

            if (intersection2.position != p1) {
                var roadObject = CreateAndRegister(typeId, p1, intersection2.position, lineObject.entity.embedded);
                var intersection = CreateLineIntersection(p1);

                AddConnections(roadObject, intersection, intersection2);
                UpdateIntersection(intersection);

                roadObject.LateInit();
            }
            // Detaching comes after the remnants were attached, so an intersection that kept a
            // remnant still has data and survives. One whose only line was the removed one is
            // destroyed and reported as true.
            var removed1 = RemoveLineObjectFromLineIntersection(lineObject, intersection1, true);
            var removed2 = RemoveLineObjectFromLineIntersection(lineObject, intersection2, true);

            RemoveHighlighting();

            // Exactly two remaining lines may be one line split earlier; the content provider
            // decides whether to merge them back.
            if (intersection1.lineObjects.Count == 2) {
                var roadObject1 = intersection1.lineObjects[0] as TLineObject;
                var roadObject2 = intersection1.lineObjects[1] as TLineObject;

                if (contentProvider.NeedUnionObject(roadObject1, roadObject2)) {
                    Union(roadObject1, roadObject2, intersection1);
                }
                else {
                    UpdateIntersection(intersection1);
                }
            }
            else if (!removed1) {
                UpdateIntersection(intersection1);
            }

            if (intersection2.lineObjects.Count == 2) {
                var roadObject1 = intersection2.lineObjects[0] as TLineObject;
                var roadObject2 = intersection2.lineObjects[1] as TLineObject;

                if (contentProvider.NeedUnionObject(roadObject1, roadObject2)) {
                    Union(roadObject1, roadObject2, intersection2);
                }
                else {
                    UpdateIntersection(intersection2);
                }
            }
            else if (!removed2) {
                UpdateIntersection(intersection2);
            }
        }

        /// <summary>
        /// Skipped while m_isLoading. The order is mesh, then the junction hook, then the meshes of
        /// attached lines, then the cursors.
        /// </summary>
        protected void UpdateIntersection(LineIntersection lineIntersection) {
            if (m_isLoading) {
                return;
            }
            lineIntersection.UpdateMesh();
            SetupJunction(lineIntersection);
            RegenerateLineMeshes(lineIntersection);
            UpdateRoadCursorsOnIntersection(lineIntersection);
        }

        #endregion

        #region Prepare to save

        /// <summary>
        /// Called by SaveGame before entities are collected.
        /// </summary>
        public void PrepareToSave() {
            for (int i = 0; i < m_lineObjects.Count; i++) {
                m_lineObjects[i].PrepareToSave();
            }
        }

        #endregion

        #region Remove line

        /// <summary>
        /// Removes the whole line, using its own endpoints as the span; remnants appear only where
        /// those endpoints differ from its intersection positions.
        /// </summary>
        public void RemoveLine(TLineObject lineObject) {
            RemoveLine(lineObject, lineObject.data.targetLine.p0, lineObject.data.targetLine.p1);
        }

        /// <summary>
        /// Get returns null for an id that is not registered.
        /// </summary>
        public void RemoveLine(ulong lineObjectId) {
            TLineObject lineObject = Get(lineObjectId);
            RemoveLine(lineObject);
        }

        #endregion

        #region Signaling intersections

        /// <summary>
        /// Every line attached to the intersection rebuilds its mesh with false passed to
        /// UpdateMesh, so its ends follow the intersection's new shape.
        /// </summary>
        private void RegenerateLineMeshes(LineIntersection roadIntersection) {
            for (int i = 0; i < roadIntersection.lineObjects.Count; i++) {
                roadIntersection.lineObjects[i].UpdateMesh(false);
            }
        }

        #endregion

        #region Set up nodes and intersections

        #region Add, remove and get

        /// <summary>
        /// Dictionary.Add throws on a duplicate id before the list is touched, so the two
        /// collections stay matched.
        /// </summary>
        private void AddLineObjectToList(TLineObject lineObject) {
            m_lineObjectsById.Add(lineObject.entity.id, lineObject);
            m_lineObjects.Add(lineObject);
        }

        private void RemoveLineObjectFromList(TLineObject lineObject) {
            m_lineObjects.Remove(lineObject);
            m_lineObjectsById.Remove(lineObject.entity.id);
        }

        private void ClearLineObjectList() {
            m_lineObjects.Clear();
            m_lineObjectsById.Clear();
        }

        public TLineObject Get(ulong id) {
            m_lineObjectsById.TryGetValue(id, out TLineObject lineObject);
            return lineObject;
        }

        /// <summary>
        /// Unlists the object and destroys it but leaves its intersection links in place. Callers
        /// detach it afterwards with RemoveLineObjectFromLineIntersection.
        /// </summary>
        protected virtual void RemoveAndDestroy(TLineObject lineObject) {
            RemoveLineObjectFromList(lineObject);
            lineObject.PrepareToDestroy();
            lineObject.Destroy();
        }

        /// <summary>
        /// Real intersections are named, given this builder as manager, listed and initialised;
        /// preview intersections skip all of this.
        /// </summary>
        protected virtual LineIntersection CreateLineIntersection(Vector3 position) {
            var intersection = contentProvider.lineIntersection.Create(position);
            intersection.manager = this;
            intersection.name = "LineIntersection_" + m_lineIntersectionIndex++;
            m_lineIntersections.Add(intersection);
            intersection.Init();
            return intersection;
        }

        /// <summary>
        /// Path-node connections are removed before the intersection is destroyed.
        /// </summary>
        protected virtual void RemoveLineIntersection(LineIntersection roadIntersection) {
            m_lineIntersections.Remove(roadIntersection);
            roadIntersection.pathNode.RemoveConnections();
            roadIntersection.PrepareToDestroy();
            roadIntersection.Destroy();
        }

        /// <summary>
        /// Reuses an intersection the end snapped to. Otherwise it creates one at the snapped
        /// position: for an unsnapped end, or for an end on a line, which AddRoadConnections later
        /// splits at this new intersection.
        /// </summary>
        private LineIntersection GetLineIntersection(SnappingInfo snappingInfo) {
            LineIntersection roadIntersection = null;

            if (!(snappingInfo.snappedObject is LineIntersection)) {
                roadIntersection = CreateLineIntersection(snappingInfo.position);
            } else {
                roadIntersection = snappingInfo.snappedObject as LineIntersection;
            }

            return roadIntersection;
        }

        #endregion

        #region Connections management

        /// <summary>
        /// Links both ways: the intersection takes the line, and the line records the intersection
        /// in its own list.
        /// </summary>
        public virtual void AddLineObjectToLineIntersection(LineObject roadObject, LineIntersection roadIntersection, bool notify) {
            roadIntersection.AddLineObject(roadObject, notify);
            roadObject.intersections.Add(roadIntersection);
        }

        /// <summary>
        /// Returns true when the intersection was destroyed, so callers know not to refresh it.
        /// </summary>
        public virtual bool RemoveLineObjectFromLineIntersection(LineObject roadObject, LineIntersection roadIntersection,
                                                                 bool notify) {
            roadIntersection.RemoveLineObject(roadObject, notify);
            roadObject.intersections.Remove(roadIntersection);

            // If all lanes of split lines were removed
            // Then we should destroy accumulated unused intersections
            if (roadIntersection.lineDatas.Count == 0) {
                RemoveLineIntersection(roadIntersection);
                return true;
            }

            return false;
        }

        /// <summary>
        /// A freshly registered object gets its intersections in from, to order, which the index 0
        /// and 1 reads below rely on. Outside Global.isLoading, a landed-on line is split or a
        /// neighbour is unioned. The second call gets the object returned by the first, which may
        /// be the merged one. Connection points are then told, and LineUpdatedEvent fires.
        /// </summary>
        private TLineObject AddLineConnections(TLineObject lineObject, SnappingInfo from, SnappingInfo to) {
            var roadIntersection1 = GetLineIntersection(from);
            var roadIntersection2 = GetLineIntersection(to);

            AddConnections(lineObject, roadIntersection1, roadIntersection2);

            // An end on a connection point marks its intersection with canBeUnion false.
            if (from.snappedObject is LineConnectionPoint) {
                lineObject.intersections[0].canBeUnion = false;
            }

            if (to.snappedObject is LineConnectionPoint) {
                lineObject.intersections[1].canBeUnion = false;
            }

            if (!Global.isLoading) {
                lineObject = AddRoadConnections(lineObject, roadIntersection1, from);
                lineObject = AddRoadConnections(lineObject, roadIntersection2, to);
            } else {
                // During a global load nothing is split or unioned; UpdateIntersection also
                // returns early while m_isLoading is set.
                UpdateIntersection(roadIntersection1);
                UpdateIntersection(roadIntersection2);
            }

            SendMessageIfNeeded(lineObject, from, true);
            SendMessageIfNeeded(lineObject, to, true);

            LineUpdatedEvent?.Invoke();

            return lineObject;
        }

        protected virtual void AddConnections(TLineObject lineObject, LineIntersection lineIntersection1, LineIntersection lineIntersection2) {
            AddConnections(lineObject, lineIntersection1, lineIntersection2, Pathfinding.PathNode.Mask.None);
        }

        /// <summary>
        /// Links the line to both intersections, adds the path-node connection between them under
        /// the given mask, then lets each intersection update its data.
        /// </summary>
        protected virtual void AddConnections(TLineObject lineObject, LineIntersection lineIntersection1, LineIntersection lineIntersection2, Pathfinding.PathNode.Mask mask) {
            AddLineObjectToLineIntersection(lineObject, lineIntersection1, true);
            AddLineObjectToLineIntersection(lineObject, lineIntersection2, true);
            contentProvider.AddPathNodeConnections(lineIntersection1, lineIntersection2, mask);
            lineIntersection1.UpdateData();
            lineIntersection2.UpdateData();
        }

        /// <summary>
        /// For an end that landed on a line of this builder's line type, that line is split at the
        /// new intersection. For an end on an intersection holding exactly two lines, the first of
        /// them is unioned with the new object when both have the same type and the provider
        /// agrees, and the merged object is returned. Every other case just refreshes the
        /// intersection.
        /// </summary>
        private TLineObject AddRoadConnections(TLineObject lineObject, LineIntersection lineIntersection, SnappingInfo snappingInfo) {
            if (snappingInfo.snappedObject != null) {
                switch (snappingInfo.snappedObject) {
                    case TLineObject snappedLineObject:
                        Split(snappedLineObject, lineIntersection);
                        return lineObject;

                    case LineIntersection roadIntersection:
                        if (lineIntersection.lineObjects.Count == 2) {
                            var roadObject = lineIntersection.lineObjects[0] as TLineObject;
                            if (roadObject.typeId.Equals(lineObject.typeId)
                                && contentProvider.NeedUnionObject(roadObject, lineObject)
                            ) {
                                return Union(roadObject, lineObject, lineIntersection);
                            }
                        }
                        break;
                }
            }

            UpdateIntersection(lineIntersection);
            return lineObject;
        }

        #endregion

        #region Split and Union line objects

        /// <summary>
        /// Splits at an arbitrary point by first creating a real intersection there.
        /// </summary>
        public void Split(TLineObject lineObject, Vector3 position) {
            var lineIntersection = CreateLineIntersection(position);

            Split(lineObject, lineIntersection);
        }

        /// <summary>
        /// Replaces a line with two halves that meet at the given intersection and reuse the
        /// original type and embedded flag. The old path-node connection between the two end
        /// intersections is removed first, and each half adds its own.
        /// </summary>
        private void Split(TLineObject lineObject, LineIntersection lineIntersection) {
            LineIntersection roadIntersection1 = lineObject.intersections[0];
            LineIntersection roadIntersection2 = lineObject.intersections[1];

            contentProvider.RemovePathNodeConnections(roadIntersection1, roadIntersection2);

            var roadObject1 = CreateAndRegister(lineObject.typeId, roadIntersection1.position, lineIntersection.position,
                                                lineObject.entity.embedded);
            var roadObject2 = CreateAndRegister(lineObject.typeId, lineIntersection.position, roadIntersection2.position,
                                                lineObject.entity.embedded);

            RemoveAndDestroy(lineObject);

            AddConnections(roadObject1, roadIntersection1, lineIntersection);
            AddConnections(roadObject2, roadIntersection2, lineIntersection);

            // Detaching the original only after the halves were attached keeps the old end
            // intersections from being seen as empty and destroyed.
            RemoveLineObjectFromLineIntersection(lineObject, roadIntersection2, true);
            RemoveLineObjectFromLineIntersection(lineObject, roadIntersection1, true);

            LineObjectSplitedEvent?.Invoke(lineObject, roadObject1, roadObject2);

            UpdateIntersection(roadIntersection1);
            UpdateIntersection(roadIntersection2);
            UpdateIntersection(lineIntersection);
            roadObject1.LateInit();
            roadObject2.LateInit();
        }

        /// <summary>
        /// Merges two lines that share roadIntersection into one spanning the border points from
        /// the content provider. The removal event fires before anything changes. The shared
        /// intersection and its path-node links are then removed, and the far intersections are
        /// refreshed. The merged line is created with embedded false.
        /// </summary>
        public TLineObject Union(TLineObject firstLineObject, TLineObject secondLineObject, LineIntersection roadIntersection) {
            Vector3 p0, p1;
            contentProvider.GetBorderPoints(firstLineObject.data.targetLine, secondLineObject.data.targetLine, out p0, out p1);

            if (LineIntersectionRemovedEvent != null) {
                LineIntersectionRemovedEvent(roadIntersection);
            }

            RemoveAndDestroy(firstLineObject);
            RemoveAndDestroy(secondLineObject);

            var roadObject = CreateAndRegister(firstLineObject.typeId, p0, p1, false);

            // Each object's far intersection is the one that is not shared. If the first has [X,
            // shared] and the second has [shared, Y], the new line joins X and Y.
            var intersection1 = (firstLineObject.intersections[0] != roadIntersection
                                    ? firstLineObject.intersections[0]
                                    : firstLineObject.intersections[1]);
            var intersection2 = (secondLineObject.intersections[0] != roadIntersection
                                    ? secondLineObject.intersections[0]
                                    : secondLineObject.intersections[1]);

            AddConnections(roadObject, intersection1, intersection2);

            RemoveLineObjectFromLineIntersection(firstLineObject, intersection1, true);
            contentProvider.RemovePathNodeConnections(intersection1, roadIntersection);
            RemoveLineObjectFromLineIntersection(secondLineObject, intersection2, true);
            contentProvider.RemovePathNodeConnections(intersection2, roadIntersection);

            RemoveLineIntersection(roadIntersection);

            LineObjectsMergedEvent?.Invoke(firstLineObject, secondLineObject, roadObject);

            UpdateIntersection(intersection1);
            UpdateIntersection(intersection2);
            roadObject.LateInit();

            return roadObject;
        }

        #endregion
        #endregion

        #region Update road cursors

        /// <summary>
        /// Cursors are needed at a junction, where there is more than one line data, or when a
        /// stencil preview is present. A dead end with one line and no stencil gets false.
        /// </summary>
        private void UpdateRoadCursorsOnIntersection(LineIntersection lineIntersection) {
            var need = lineIntersection.lineDatas.Count > 1 || lineIntersection.stencylLineData != null;
            foreach (var lineObject in lineIntersection.lineObjects) {
                lineObject.UpdateCursorForIntersection(lineIntersection.position, need);
            }
        }

        #endregion

        #region IManager implementation

        /// <summary>
        /// Removes the preview, then repeatedly removes the last line object. Intersections are
        /// walked backward because RemoveLineIntersection removes each from the list being walked.
        /// The name counters are then reset.
        /// </summary>
        public virtual void Clear() {
            RemoveHighlighting();

            while (m_lineObjects.Count > 0) {
                var lineObject = m_lineObjects.Last();

                if (lineObject != null) {
                    RemoveAndDestroy(lineObject);
                }
            }

            var i = m_lineIntersections.Count;
            while (--i >= 0) {
                RemoveLineIntersection(m_lineIntersections[i]);
            }

            m_lineObjectIndex = 0;
            m_lineIntersectionIndex = 0;
        }

        #endregion

        #region IEntityManager implementation

        /// <summary>
        /// Embedded lines are left out, so only lines built directly go into a save; the capacity
        /// is set for all lines.
        /// </summary>
        public List<TLineEntity> GetEntities() {
            var entities = new List<TLineEntity>(m_lineObjects.Count);
            for (int i = 0; i < m_lineObjects.Count; i++) {
                var roadObject = m_lineObjects[i];
                if (!roadObject.entity.embedded) {
                    entities.Add(roadObject.entity as TLineEntity);
                }
            }
            return entities;
        }
        #endregion

        #region IUpdateManager implementation

        public Action EarlyUpdate { get; set; }
        public Action LateUpdate { get; set; }

        /// <summary>
        /// Both hooks run in every frame of this builder, EarlyUpdate first.
        /// </summary>
        protected virtual void Update() {
            EarlyUpdate?.Invoke();
            LateUpdate?.Invoke();
        }

        #endregion

        #region IShowManager implementation
        public void ShowAdditionalLayers(bool show) {
            for (int i = 0; i < m_lineObjects.Count; i++) {
                m_lineObjects[i].ShowAdditionalLayers(show);
            }
        }
        #endregion

        #region IGameManager<RoadEntity> implementation

        /// <summary>
        /// Derived builders decide where their entities are stored in SaveData.
        /// </summary>
        protected abstract void SaveEntities(SaveData saveData, List<TLineEntity> entities);
        protected abstract List<TLineEntity> GetSavedEntity(SaveData saveData);

        public virtual void NewGame(GameSetup gameSetup) {

        }

        /// <summary>
        /// Called by UpdateIntersection after the intersection mesh and before the attached lines
        /// regenerate; empty here.
        /// </summary>
        protected virtual void SetupJunction(LineIntersection lineIntersection) {

        }

        /// <summary>
        /// PrepareToSave runs first so each line's entity is up to date before GetEntities collects
        /// it.
        /// </summary>
        public virtual void SaveGame(SaveData saveData) {
            PrepareToSave();
            SaveEntities(saveData, GetEntities());
        }

        public virtual void PrepareToLoadGame() {
            Clear();
        }

        /// <summary>
        /// Rebuilds every saved entity through Build with per-build intersection refreshes
        /// suppressed, skipping entities whose ends are within 0.01 of each other. It then
        /// refreshes each intersection once and hides additional layers. Whether Build splits or
        /// unions here depends on Global.isLoading, not on m_isLoading.
        /// </summary>
        public virtual void LoadGame(SaveData saveData) {
            m_isLoading = true;
            var entities = GetSavedEntity(saveData);
            for (int i = 0; i < entities.Count; i++) {
                TLineEntity e = entities[i];

                if (Vector3.Distance(e.p0, e.p1) > 0.01f) {
                    Build(e);
                }
            }
            m_isLoading = false;
            for (int i = 0; i < m_lineIntersections.Count; i++) {
                var inter = m_lineIntersections[i];
                UpdateIntersection(inter);
            }
            ShowAdditionalLayers(false);
        }

        public virtual void Loaded(SaveData saveData) {

        }

        public void NewGameLoaded(GameSetup gameSetup) {

        }

        #endregion

        #region Gizmos

        /// <summary>
        /// Draws the helper's gizmos, then those of lines, real intersections and preview
        /// intersections.
        /// </summary>
        protected override void OnDrawGizmos() {
            base.OnDrawGizmos();

            snappingHelper.OnDrawGizmos();

            for (int i = 0; i < m_lineObjects.Count; i++) {
                m_lineObjects[i].OnDrawGizmos();
            }

            for (int i = 0; i < m_lineIntersections.Count; i++) {
                m_lineIntersections[i].OnDrawGizmos();
            }

            foreach (var line in m_tempIntersections.Values) {
                line.OnDrawGizmos();
            }
        }

        #endregion

        #region IDataProvider<LineIntersection> implementation

        /// <summary>
        /// Returns the builder's own list rather than a copy.
        /// </summary>
        public virtual IList<LineIntersection> GetData() {
            return m_lineIntersections;
        }

        #endregion

        #region Check intersections with blockers (IBlocker) and store blockers as list

        /// <summary>
        /// Tests the polygon of the line's biggest layer, in 2D, against each blocker's shape. The
        /// first overlap draws both outlines, green for the line and red for the blocker, and
        /// returns PolygonsIntersectionError.
        /// </summary>
        private ErrorResult CheckIntersectionWithBlockers(LineData data) {
            if (blockerObjects == null) {
                return ErrorResult.NoError;
            }
            var vertices2D = data.GetShape(data.indexOfBiggestLayer, true).GetV2Points();
            foreach (var blocker in blockerObjects) {
                if (Utils.IsPolygonsIntersects(blocker.shape.GetV2Points(), vertices2D)) {
                    Utils.DrawPoly(vertices2D, 0f, Color.green, 0f, true, true);
                    Utils.DrawPoly(blocker.shape.mutablePoints, 0f, Color.red, 0f, true, true);
                    return new ErrorResult(true, BuilderErrors.PolygonsIntersectionError);
                }
            }
            return ErrorResult.NoError;
        }
        #endregion
    }
}
