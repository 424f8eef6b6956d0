/*
 * Gives an embedded line the line objects it manages through a builder of the given types. Setup
 * takes endpoints from the `p0`/`p1` transforms or from saved entities and snaps them to nearby
 * intersections. It then reuses or removes an existing line between the same points, builds or
 * fetches a line object, and registers itself in that object's `relatedEmbeddedLine`. Builder
 * split and merge events keep `m_lineObjects` in step with the pieces. Hide/show and remove/build
 * pairs take lines out of the builder and put them back, and `PrepareToSave` copies the current
 * objects' entities into the saved entity.
 */
using System.Collections.Generic;
using Geometry;
using Newtonsoft.Json;
using UnityEngine;

namespace DrateLix.Builders
{
    public abstract class EmbeddedLine<TLineContentProvider, TLineObjectContent, TLineObject, TLineEntity> : EmbeddedLine
        where TLineContentProvider : LineContentProvider<TLineObjectContent>
        where TLineObjectContent : LineObjectContent
        where TLineObject : LineObject
        where TLineEntity : LineObject.LineObjectEntity
    {
        [System.Serializable]
        public class EmbeddedLineEntity : BaseEmbeddedLineEntity
        {
            public List<LineObject.LineObjectEntity> lineEntities = new List<LineObject.LineObjectEntity>();
        }

        /// <summary>
        /// The line objects this embedded line currently owns. The list is created in `Awake`, and
        /// the split and merge handlers replace entries in it.
        /// </summary>
        protected List<LineObject> m_lineObjects;
        /// <summary>
        /// Filled by `RemoveLines` with the objects actually removed from the builder; `BuildLines`
        /// rebuilds them and then clears it.
        /// </summary>
        protected List<LineObject> m_lineObjectsNeededToBuild;
        protected ILineBuilder<TLineContentProvider, TLineObjectContent, TLineObject, TLineEntity> m_builder;
        private EmbeddedLineEntity m_entity;
        /// <summary>
        /// Guards the event subscription so each handler is attached once, even though `Init` and
        /// every non-stencil `InitDefaultLine` call `Subscribe`.
        /// </summary>
        private bool m_subscribed;
        private bool m_stencil;
        /// <summary>
        /// Entities of the lines taken down by `HideLines`, kept so `ShowLines` can rebuild them.
        /// </summary>
        private List<LineObject.LineObjectEntity> m_tempLineEntities = new List<LineObject.LineObjectEntity>();

        public abstract ILineBuilder<TLineContentProvider, TLineObjectContent, TLineObject, TLineEntity> GetBuilder();

        /// <summary>
        /// Returns null when the object at that index is not a `T`.
        /// </summary>
        public override T GetLineByIndex<T>(int index) => m_lineObjects[index] as T;

        public ILineBuilder<TLineContentProvider, TLineObjectContent, TLineObject, TLineEntity> builder
            => m_builder ?? (m_builder = GetBuilder());

        public override BaseEmbeddedLineEntity GetEntity() => entity;

        public override void SetEntity(BaseEmbeddedLineEntity entity) => this.entity = entity as EmbeddedLineEntity;

        public EmbeddedLineEntity entity
        {
            get => m_entity;
            set => m_entity = value;
        }
        private void SnapTransformPoints()
        {
            // The previous loading flag is kept so it can be restored once both snap queries are
            // done.
            var loadTemp = Global.isLoading;
            Global.isLoading = false;
            // Each endpoint is snapped to its nearest intersection on its own, and only an
            // endpoint that actually snapped moves its transform.
            LineData data = new LineData(p0.position, p1.position, typeId, builder.contentProvider.GetLineSizes(typeId));
            SnappingInfo si0 = builder.SnapToNearest(LineIntersection.kSnappingTypeId, data, p0.position);
            SnappingInfo si1 = builder.SnapToNearest(LineIntersection.kSnappingTypeId, data, p1.position);
            if (si0 != null && si0.isSnapped)
            {
                p0.position = si0.position;
            }

            if (si1 != null && si1.isSnapped)
            {
                p1.position = si1.position;
            }

            Global.isLoading = loadTemp;
        }

        public override void SetupAsNew()
        {
            m_entity = new EmbeddedLineEntity();
            // A new line is built from the transform positions, and the transforms are snapped
            // afterwards.
            InitDefaultLine(null, false);
            SnapTransformPoints();
        }

        public override void SetupFromLoad()
        {
            // An empty saved list is treated like a new object and built from the transforms.
            if (m_entity.lineEntities.Count == 0)
            {
                InitDefaultLine(null, false);
            }
            else
            {
                // we need this because of a bug in migration
                if (m_entity.lineEntities.Count == 2)
                {
                    bool duplicateRemoved = false;
                    var trafficLine0 = m_entity.lineEntities[0] as Roads.TrafficRoadObject.TrafficRoadObjectEntity;
                    if (trafficLine0 != null)
                    {
                        var trafficLine1 = m_entity.lineEntities[1] as Roads.TrafficRoadObject.TrafficRoadObjectEntity;
                        if (trafficLine1 != null)
                        {
                            if (trafficLine0.Equals(trafficLine1))
                            {
                                // When two identical traffic-road entries are found, the second is
                                // dropped and the remaining one is built in the loop below.
                                m_entity.lineEntities.RemoveAt(1);
                                duplicateRemoved = true;
                            }
                        }
                    }
                    // Two entries whose matching endpoints are each less than 0.01 apart are
                    // dropped for one line built from the transforms. For example, p0 values of
                    // (0,0,0) and (0.005,0,0) qualify if the p1 values are just as close. The
                    // return skips `SnapTransformPoints`.
                    if (!duplicateRemoved &&
                        Vector3.Distance(m_entity.lineEntities[0].p0, m_entity.lineEntities[1].p0) < 0.01f &&
                        Vector3.Distance(m_entity.lineEntities[0].p1, m_entity.lineEntities[1].p1) < 0.01f)
                    {
                        InitDefaultLine(null, false);
                        return;
                    }
                }

                for (int i = 0; i < m_entity.lineEntities.Count; i++)
                {
                    // Each saved entity is built or reused in saved order, and each call adds one
                    // object to `m_lineObjects`.
                    InitDefaultLine(m_entity.lineEntities[i], false);
                }
            }

            SnapTransformPoints();
        }

        protected override void Awake()
        {
            // Created in `Awake` because the other members index and iterate this list without a
            // null check.
            m_lineObjects = new List<LineObject>();
        }

        protected override void Init()
        {
            Subscribe();
        }

        protected override void PrepareToDestroy()
        {
            base.PrepareToDestroy();
            // Detaching from the builder's events means later splits and merges no longer change
            // this object.
            Unsubscribe();
        }

        private void Subscribe()
        {
            if (!m_subscribed)
            {
                m_subscribed = true;
                builder.LineObjectsMergedEvent += HandleLinesMerge;
                builder.LineObjectSplitedEvent += HandleLineSplit;
            }
        }

        private void Unsubscribe()
        {
            if (m_subscribed)
            {
                m_subscribed = false;
                builder.LineObjectsMergedEvent -= HandleLinesMerge;
                builder.LineObjectSplitedEvent -= HandleLineSplit;
            }
        }

        public override void InitStencil()
        {
            // The stencil is built only while no line object exists, so repeated calls do nothing.
            if (m_lineObjects.Count == 0)
                InitDefaultLine(null, true);
        }

        /// <summary>
        /// Adds one line object to `m_lineObjects`. A stencil uses local transform positions and
        /// skips snapping, the builder lookup and the `relatedEmbeddedLine` registration. A real
        /// line snaps its endpoints, may adopt or remove an existing line between them, then builds
        /// or fetches its object. Outside loading it may also split a line it crosses.
        /// </summary>
        private void InitDefaultLine(LineObject.LineObjectEntity lineEntity, bool stencil)
        {
            m_stencil = stencil;
            Vector3 p0p = Vector3.zero;
            Vector3 p1p = Vector3.zero;
            LineObject lineObject = null;
            if (lineEntity == null)
            {
                if (stencil)
                {
                    p0p = p0.localPosition;
                    p1p = p1.localPosition;
                }
                else
                {
                    p0p = p0.position;
                    p1p = p1.position;
                }

                // Endpoints taken from the transforms are flattened to y = 0; endpoints from a
                // saved entity are used as stored.
                p0p.y = 0;
                p1p.y = 0;
            }
            else
            {
                p0p = lineEntity.p0;
                p1p = lineEntity.p1;
            }

            if (!stencil)
            {
                // A real line needs the split and merge events to keep `m_lineObjects` current.
                Subscribe();

                LineData data = new LineData(p0p, p1p, typeId, builder.contentProvider.GetLineSizes(typeId));
                SnappingInfo si0 = builder.SnapToNearest(LineIntersection.kSnappingTypeId, data, p0p);
                SnappingInfo si1 = builder.SnapToNearest(LineIntersection.kSnappingTypeId, data, p1p);

                // When both ends snap to the same point, neither end moves, because that would
                // give a zero-length line.
                var intersectionsEqual = si0 != null && si1 != null && si0.isSnapped && si1.isSnapped && si0.position == si1.position;
                // The existing line is looked up with the unsnapped data, before `p0p`/`p1p` are
                // moved.
                LineObject lineObjectToRemove = GetLineObjectToRemove(data, si0, si1);
                if (si0 != null && si0.isSnapped && !intersectionsEqual)
                {
                    p0p = si0.position;
                }

                if (si1 != null && si1.isSnapped && !intersectionsEqual)
                {
                    p1p = si1.position;
                }

                // An existing embedded line between the same points is adopted, so its entity and
                // object are reused. A non-embedded one is removed from the builder using the new
                // endpoints.
                if (lineObjectToRemove != null)
                {
                    if (lineObjectToRemove.data.embedded)
                    {
                        lineEntity = lineObjectToRemove.entity;
                        lineObject = lineObjectToRemove;
                    }
                    else
                    {
                        builder.RemoveLine(lineObjectToRemove as TLineObject, p0p, p1p);
                    }
                }
            }

            if (lineEntity == null)
            {
                // A new entity is made only when there was neither a saved one nor an adopted one.
                lineEntity = builder.CreateEntity(typeId, p0p, p1p, true);
            }

            if (stencil)
            {
                lineObject = Create(lineEntity as TLineEntity);
                lineObject.ApplyGlowTextures();
                lineObject.UpdateDataAndMesh();
                lineObject.SetBlueMaterialColor();
                lineObject.ShowAdditionalLayers(true);
            }
            else
            {
                if (lineObject == null)
                {
                    // Looking up the id first lets several embedded lines share one built object;
                    // `relatedEmbeddedLine` records who uses it.
                    TLineObject o = builder.Get(lineEntity.id);
                    if (o == null)
                        o = Build(lineEntity as TLineEntity);
                    lineObject = o;
                    // Only fetched or newly built objects get `canBeSplit`; an adopted object
                    // keeps its value.
                    lineObject.data.canBeSplit = canBeSplitted;
                }

                lineObject.relatedEmbeddedLine.Add(this);
            }

            lineObject.internalObject = internalObject;
            m_lineObjects.Add(lineObject);

            // After the object is added, any line still spanning the snap points is split. It is
            // split at `p0p` when its snap returned null, and the snaps are then recomputed. It is
            // split at `p1p` when that snap is null. A snap that exists but did not take does not
            // trigger a split.
            if (!stencil && !Global.isLoading)
            {
                LineData data = new LineData(p0p, p1p, typeId, builder.contentProvider.GetLineSizes(typeId));
                SnappingInfo si0 = builder.SnapToNearest(LineIntersection.kSnappingTypeId, data, p0p);
                SnappingInfo si1 = builder.SnapToNearest(LineIntersection.kSnappingTypeId, data, p1p);
                LineObject lineObjectToSplit = GetLineObjectToRemove(data, si0, si1);
                if (lineObjectToSplit != null)
                {
                    if (si0 == null)
                    {
                        // `m_builder` is already set here because the `builder` property was read
                        // above.
                        m_builder.Split(lineObjectToSplit as TLineObject, p0p);
                        si0 = builder.SnapToNearest(LineIntersection.kSnappingTypeId, data, p0p);
                        si1 = builder.SnapToNearest(LineIntersection.kSnappingTypeId, data, p1p);
                        lineObjectToSplit = GetLineObjectToRemove(data, si0, si1);
                    }

                    if (si1 == null)
                    {
                        m_builder.Split(lineObjectToSplit as TLineObject, p1p);
                    }
                }
            }

            // Applies to stencil and real lines alike.
            lineObject.onlyMainLayer = drawOnlyMainLayer;
        }

        /// <summary>
        /// The stencil path builds through this method and real lines through `Build`, so a
        /// subclass can change either one.
        /// </summary>
        protected virtual TLineObject Create(TLineEntity lineEntity) => builder.Create(lineEntity);

        protected virtual TLineObject Build(TLineEntity lineEntity) => builder.Build(lineEntity);

        /// <summary>
        /// Finds an existing line between the two endpoints. For two different intersections it
        /// returns the first line object the two share. If both snapped to the same intersection,
        /// it returns null. Otherwise each target endpoint is snapped onto lines, and nothing is
        /// returned if their types cannot be combined. The same line at both ends is returned. With
        /// only `i0` snapped the line under p1 is returned, and with only `i1` snapped the line
        /// under p0; in any other case the result is null.
        /// </summary>
        private LineObject GetLineObjectToRemove(LineData data, SnappingInfo i0, SnappingInfo i1)
        {
            if (i0 != null && i0.isSnapped && i1 != null && i1.isSnapped)
            {
                if (i0.snappedObject == i1.snappedObject)
                {
                    return null;
                }

                LineIntersection li0 = i0.snappedObject as LineIntersection;
                LineIntersection li1 = i1.snappedObject as LineIntersection;
                for (int i = 0; i < li0.lineObjects.Count; i++)
                {
                    LineObject line = li0.lineObjects[i];
                    if (li1.lineObjects.Contains(line))
                    {
                        return line;
                    }
                }
            }

            // This is reached when the intersection check found nothing shared, or when either end
            // missed an intersection.
            SnappingInfo si0 = builder.SnapToNearest(LineObject.kSnappingTypeId, data, data.targetLine.p0);
            SnappingInfo si1 = builder.SnapToNearest(LineObject.kSnappingTypeId, data, data.targetLine.p1);
            if (si0 != null && si0.isSnapped && si1 != null && si1.isSnapped)
            {
                if (!m_builder.contentProvider.CanBeCombined((si0.snappedObject as LineObject).typeId, (si1.snappedObject as LineObject).typeId))
                {
                    return null;
                }

                LineObject l0 = si0.snappedObject as LineObject;
                LineObject l1 = si1.snappedObject as LineObject;

                if (si0.snappedObject == si1.snappedObject)
                {
                    return l0;
                }

                if (i0 != null && i0.isSnapped)
                {
                    if (i1 != null && i1.isSnapped)
                    {
                        // do nothing
                    }
                    else
                    {
                        return l1;
                    }
                }
                
                if (i0 != null && i0.isSnapped)
                {
                    // do nothing
                }
                else
                {
                    if (i1 != null && i1.isSnapped)
                    {
                        return l0;
                    }
                }
            }

            return null;
        }

        private void HandleLineSplit(LineObject originalObject, LineObject newLinePart1, LineObject newLinePart2)
        {
            // A split of a line this object does not own is ignored. An owned line is replaced by
            // both halves, each marked embedded and linked back to this object.
            int index = m_lineObjects.IndexOf(originalObject);
            if (index >= 0)
            {
                // Clears every link on the original object, including links that belong to other
                // embedded lines.
                originalObject.relatedEmbeddedLine.Clear();
                m_lineObjects.RemoveAt(index);
                newLinePart1.entity.embedded = true;
                newLinePart2.entity.embedded = true;
                newLinePart1.relatedEmbeddedLine.Add(this);
                newLinePart2.relatedEmbeddedLine.Add(this);
                newLinePart1.internalObject = internalObject;
                newLinePart2.internalObject = internalObject;
                m_lineObjects.Add(newLinePart1);
                m_lineObjects.Add(newLinePart2);
            }
        }

        private void HandleLinesMerge(LineObject linePart1, LineObject linePart2, LineObject newLineObject)
        {
            // Either part this object owns is removed, and the merged object is added once. Owning
            // both parts means two removals and one addition.
            bool removed = false;
            for (int p = 0; p < 2; p++)
            {
                int index = m_lineObjects.IndexOf(p == 0 ? linePart1 : linePart2);
                if (index >= 0)
                {
                    m_lineObjects.RemoveAt(index);
                    removed = true;
                }
            }

            if (removed)
            {
                newLineObject.entity.embedded = true;
                newLineObject.relatedEmbeddedLine.Add(this);
                newLineObject.internalObject = internalObject;
                m_lineObjects.Add(newLineObject);
            }
        }

        /// <summary>
        /// Each owned line's entity is cached before the line is detached. The object leaves the
        /// builder only when no other embedded line still refers to it.
        /// </summary>
        public override void HideLines()
        {
            base.HideLines();

            for (int i = 0; i < m_lineObjects.Count; i++)
            {
                LineObject lo = m_lineObjects[i];
                m_tempLineEntities.Add(lo.entity);
                lo.relatedEmbeddedLine.Remove(this);
                if (lo.relatedEmbeddedLine.Count == 0)
                    builder.RemoveLine(lo as TLineObject);
            }

            m_lineObjects.Clear();
        }

        public override void ShowLines()
        {
            base.ShowLines();
            // Each cached entity goes back through `InitDefaultLine`, which reuses an object the
            // builder still holds for that id.
            for (int i = 0; i < m_tempLineEntities.Count; i++)
            {
                InitDefaultLine(m_tempLineEntities[i], false);
            }

            // The cache is cleared so the next hide starts empty.
            m_tempLineEntities.Clear();
        }

        public override void RemoveLines()
        {
            base.RemoveLines();
            // Hidden-line entities are dropped; lines taken down here are rebuilt by `BuildLines`
            // instead.
            m_tempLineEntities.Clear();
            m_lineObjectsNeededToBuild = new List<LineObject>();
            for (int i = 0; i < m_lineObjects.Count; i++)
            {
                LineObject lo = m_lineObjects[i];
                lo.relatedEmbeddedLine.Remove(this);
                if (lo.relatedEmbeddedLine.Count == 0)
                {
                    try
                    {
                        builder.RemoveLine(lo as TLineObject);
                        // Recorded only if removal succeeds; a failure is logged and that line is
                        // not rebuilt.
                        m_lineObjectsNeededToBuild.Add(lo);
                    }
                    catch
                    {
                        Debug.LogError("something went wrong in embedded roads");
                    }
                }
            }

            m_lineObjects.Clear();
        }

        public override void BuildLines()
        {
            // When `removeOnParentDestroy` is set, the lines stay removed and the pending list is
            // left as it is.
            if (removeOnParentDestroy)
            {
                return;
            }
            foreach (LineObject l in m_lineObjectsNeededToBuild)
            {
                // Rebuilt from each stored type and endpoints rather than by reinserting the old
                // object.
                builder.Build(l.typeId, l.entity.p0, l.entity.p1, false);
            }

            m_lineObjectsNeededToBuild.Clear();
            builder.ShowAdditionalLayers(false);
        }

        public override void PrepareToSave()
        {
            base.PrepareToSave();
            // The saved list is rebuilt in current `m_lineObjects` order, so it records the
            // results of splits and merges.
            m_entity.lineEntities.Clear();
            for (int i = 0; i < m_lineObjects.Count; i++)
            {
                m_lineObjects[i].PrepareToSave();
                m_entity.lineEntities.Add(m_lineObjects[i].entity);
            }
        }

        /// <summary>
        /// Distances are compared on the 2D points from `Utils.v2Fromv3`, and null entries are
        /// skipped. With `&gt;=`, the later of two equally near lines wins. Returns false with
        /// `nearestPoint` at zero when no non-null line object exists.
        /// </summary>
        public override bool GetNearestPointOnLine(Vector3 point, out Vector3 nearestPoint)
        {
            var p = Utils.v2Fromv3(point);
            Vector3 nearestOnThis;
            var bestDist = float.MaxValue;
            bool success = false;
            nearestPoint = Vector3.zero;
            for (int i = 0; i < m_lineObjects.Count; i++)
            {
                LineObject lo = m_lineObjects[i];
                if (lo == null)
                {
                    continue;
                }
                Utils.GetClosestPointOnLineSegment(lo.data.targetLine.p0, lo.data.targetLine.p1, point, out nearestOnThis);
                var distanceSqr = (p - Utils.v2Fromv3(nearestOnThis)).sqrMagnitude;
                if (bestDist >= distanceSqr)
                {
                    bestDist = distanceSqr;
                    nearestPoint = nearestOnThis;
                    success = true;
                }
            }
            return success;
        }

        public override Shape GetShape(ShapeLayer mask, bool async = false)
        {
            // This and the shape queries below use the first line object only; with none, indexing
            // throws.
            return m_lineObjects[0].GetShape(mask, async);
        }

        public override Shape[] GetShapes(ShapeLayer mask, bool async = false)
        {
            return m_lineObjects[0].GetShapes(mask, async);
        }

        public override IEnumerator<Shape> GetShapesEnumerator(ShapeLayer mask, bool async = false)
        {
            return m_lineObjects[0].GetShapesEnumerator(mask, async);
        }

        public override bool IsShapeObjectFor(GameObject gameObject)
        {
            return m_lineObjects[0].IsShapeObjectFor(gameObject);
        }

        public override ShapeLayer ObstacleForLayer(GameObjectInfo.PlacementDestination objectInfoPlacementDestination)
        {
            return m_lineObjects[0].ObstacleForLayer(objectInfoPlacementDestination);
        }
    }
}
