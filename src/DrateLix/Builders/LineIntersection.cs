/*
 * Models a point where line objects meet. It keeps the attached lines and their data indexed by
 * type, tracks the smallest and largest data size, and rebuilds its visuals on request. UpdateMesh
 * clears earlier results and sorts each data, plus an optional stencil data, into groups of
 * combinable types keyed by angle. It then marks the point Cross or Same from the group count and
 * creates crossing textures or per-layer sub intersections, whose polygons feed the shape queries.
 * The snapping checks use the same type index and angle keys to accept or refuse a new line here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Serialization;
using DrateLix.Roads.Snapping;

namespace DrateLix.Builders
{
    public class LineIntersection : TransformObject<LineIntersectionContent>, ISnappedObject, IShapedObject
    {
        /// <summary>
        /// Same means UpdateMesh put all data into one combinable group; Cross means it found more
        /// than one group.
        /// </summary>
        public enum IntersectionType
        {
            Same,
            Cross
        }

        public bool canBeUnion = true;
        
        public ILineBuilder manager { get; set; }

        public Pathfinding.PathNode pathNode = null;
        
        /// <summary>
        /// m_lineObjects, m_lineDatas, m_datasByType and m_dataByLineObject are kept in step by
        /// AddLineObject, RemoveLineObject and ChangeLineObject, while AddData and RemoveData on
        /// their own touch only the data collections.
        /// </summary>
        private List<LineObject> m_lineObjects = new List<LineObject>();
        public List<LineObject> lineObjects => m_lineObjects;

        private List<LineData> m_lineDatas = new List<LineData>();
        public List<LineData> lineDatas => m_lineDatas;

        /// <summary>
        /// A type key is removed as soon as its last data goes, so Count equals the number of
        /// distinct types present, which TryToSnap relies on.
        /// </summary>
        private Dictionary<TypeId, List<LineData>> m_datasByType = new Dictionary<TypeId, List<LineData>>();
        public Dictionary<TypeId, List<LineData>> datasByType => m_datasByType;

        /// <summary>
        /// Records which data was registered for each line object, so ChangeLineObject can still
        /// remove the old data after the line object's data has been replaced.
        /// </summary>
        private Dictionary<LineObject, LineData> m_dataByLineObject = new Dictionary<LineObject, LineData>();

        /// <summary>
        /// Holds the data around the intersection across all groups, keyed by the angle from this
        /// position to the line's far end; it is rebuilt by UpdateMesh, and the neighbour lookups
        /// walk its Keys by index, treating the first key as the successor of the last.
        /// </summary>
        public IntersectionInfo sortedLineObjects = new IntersectionInfo();

        /// <summary>
        /// Sub intersections created by UpdateMesh, grouped by the layer index of the line content
        /// they were built for.
        /// </summary>
        public Dictionary<int, List<ISubLineIntersection>> subIntersections { get; } =
            new Dictionary<int, List<ISubLineIntersection>>();

        // Polygons that form the texture cutout
        public List<Vector2> GetGlobalIntersectionPolygon() {

            if (m_simplePolygons.Count == 0) {
                return new List<Vector2>();
            }
            
            // Layer 1 is fixed here, and an empty list comes back unless more than one layer holds
            // sub intersections; e.g. with layers 0 and 1 present, Count is 2 and the layer 1
            // polygon is returned.
            int maxLayer = 1;

            if (subIntersections.Count <= maxLayer) {
                return new List<Vector2>();
            }
            
            return m_simplePolygons[maxLayer];
        }
        
        /// <summary>
        /// Get layer with roads.
        /// </summary>
        public List<Vector2> GetBiggestAdvancedPolygon() {
            // Looks up the advanced polygon keyed by the number of stored polygons minus one, e.g.
            // layers 0, 1 and 2 stored gives layer 2; null means no sub intersection exists yet.
            if (this.subIntersections.Count == 0) {
                return null;
            }
            return m_advancedPolygons[m_advancedPolygons.Count - 1];
        }

        private List<LineTexture> m_lineTextures = new List<LineTexture>();
        /// <summary>
        /// Raised with true when a line object is added with notify set, and with false when one is
        /// removed with notify set or when PrepareToDestroy runs.
        /// </summary>
        public System.Action<LineObject, bool> HasBeenUpdated;
        /// <summary>
        /// Smallest maxSize among the attached data; it starts at float.MaxValue so the first data
        /// sets it, while m_maxSize tracks the largest and starts at zero.
        /// </summary>
        protected float m_size = float.MaxValue;
        public float size => m_size;

        protected float m_maxSize = 0f;
        public float maxSize => m_maxSize;

        /// <summary>
        /// Polygons of the most recently created sub intersection for each layer index, filled by
        /// CreateSubLineIntersection and emptied by Clear.
        /// </summary>
        private Dictionary<int, List<Vector2>> m_simplePolygons = new Dictionary<int, List<Vector2>>();
        private Dictionary<int, List<Vector2>> m_advancedPolygons = new Dictionary<int, List<Vector2>>();

        /// <summary>
        /// When set, UpdateMesh groups this data together with the attached data, although it is
        /// never part of lineDatas or the size bounds.
        /// </summary>
        public LineData stencylLineData;

        /// <summary>
        /// Counter used only to name sub intersections; Clear resets it, so names restart at zero
        /// on each rebuild.
        /// </summary>
        private int m_subLineIntersectionIndex;
        public static TypeId kSnappingTypeId = "LineIntersection";

        public LineIntersection(LineIntersectionContent content, TransformObject parent, Vector3 position)
            : base(content, parent, position, Quaternion.identity)
        {
            // A non-zero height is only logged and construction still goes ahead.
            if (Mathf.Abs(position.y) > 0.001f) {
                Debug.LogError("intersection position.y must be 0, current value is - " + position.y);
            }
        }

        public bool wasDestroyed { get; private set; }
        public IntersectionType intersectionType { get; private set; }

        public bool isCrossed => intersectionType == IntersectionType.Cross;

        public override void Init()
        {
            base.Init();
            
            // manager must be assigned before Init runs, because registration happens here;
            // PrepareToDestroy performs the matching unregister.
            manager.Register(this);
            // The handler lives from Init until PrepareToDestroy, which destroys it and sets the
            // field to null.
            m_auxiliaryIntersectionHandler = new AuxiliaryIntersectionHandler(this);
        }

        public void PrepareToDestroy()
        {
            manager.Unregister(this);
            // wasDestroyed is set before listeners hear about the removals, so handlers reacting
            // to the false notifications can already see it.
            wasDestroyed = true;
            foreach (LineObject lineObject in m_lineObjects) {
                HasBeenUpdated?.Invoke(lineObject, false);
            }

            m_auxiliaryIntersectionHandler?.Destroy();
            m_auxiliaryIntersectionHandler = null;
        }

        public void AddLineObject(LineObject lineObject, bool notify)
        {
            // The line object's current data is stored against it, so a later ChangeLineObject or
            // RemoveLineObject can find it; adding the same line object twice throws from
            // Dictionary.Add.
            m_lineObjects.Add(lineObject);
            AddData(lineObject.data);
            m_dataByLineObject.Add(lineObject, lineObject.data);
            if (notify) {
                HasBeenUpdated?.Invoke(lineObject, true);
            }
        }

        public void RemoveLineObject(LineObject lineObject, bool notify)
        {
            m_lineObjects.Remove(lineObject);
            m_dataByLineObject.Remove(lineObject);
            // RemoveData runs after the line object has left m_lineObjects, so the size rescan
            // inside it no longer counts this line.
            RemoveData(lineObject.data);
            if (notify) {
                HasBeenUpdated?.Invoke(lineObject, false);
            }
        }

        public void ChangeLineObject(LineObject lineObject)
        {
            // The old data is taken from the map rather than from the line object, because
            // lineObject.data already points at the new data; the indexer throws
            // KeyNotFoundException for a line object that was never added.
            LineData oldData = m_dataByLineObject[lineObject];
            RemoveData(oldData);
            AddData(lineObject.data);
            m_dataByLineObject[lineObject] = lineObject.data;
        }

        public void AddData(LineData data)
        {
            // The type bucket is created on first use, and sizes shrink or grow one data at a
            // time: e.g. a size of 5 followed by a data with maxSize 3 gives a size of 3.
            if (!m_datasByType.TryGetValue(data.typeId, out List<LineData> list)) {
                list = new List<LineData>();
                m_datasByType.Add(data.typeId, list);
            }
            list.Add(data);
            m_lineDatas.Add(data);
            UpdateSize(data, false);
        }

        public void RemoveData(LineData data)
        {
            // The indexer throws if no data of this type is registered, and an emptied bucket is
            // dropped so datasByType only holds types that are still present.
            List<LineData> list = m_datasByType[data.typeId];
            list.Remove(data);
            if (list.Count == 0) {
                m_datasByType.Remove(data.typeId);
            }
            m_lineDatas.Remove(data);
            UpdateSize(data, true);
        }

        private void UpdateSize(LineData data, bool removed)
        {
            // Adding can only narrow the bounds in O(1), but a removal cannot undo a min or max,
            // so both bounds are rescanned from the data of m_lineObjects; with no line objects
            // left, size returns to float.MaxValue and maxSize to 0.
            if (removed) {
                m_size = float.MaxValue;
                m_maxSize = 0f;
                for (int i = 0; i < m_lineObjects.Count; i++) {
                    m_size = Mathf.Min(m_size, m_lineObjects[i].data.maxSize);
                    m_maxSize = Mathf.Max(m_maxSize, m_lineObjects[i].data.maxSize);
                }
            } else {
                m_size = Mathf.Min(m_size, data.maxSize);
                m_maxSize = Mathf.Max(m_maxSize, data.maxSize);
            }
        }

        /// <summary>
        /// Resets the data against this position, counts it per type, and picks the dominant type.
        /// The first data sets typeId, and a later data of another type replaces it only when its
        /// content's intersectionPriority is strictly higher, so ties keep the earlier type; e.g.
        /// priorities A=1, B=3, C=3 seen in that order end with B. The data then joins the first
        /// compatible group, or starts a new one.
        /// </summary>
        private void PrepareData(LineData data, List<IntersectionInfo> intersectionInfos, Dictionary<TypeId, int> lineTypesOnIntersection, ref TypeId typeId)
        {
            data.Reset(position);
            if (typeId == null) {
                typeId = data.typeId;
            } else if (typeId != data.typeId) {
                var contentSelected = manager.contentProvider.GetContent<LineObjectContent>(typeId);
                var contentToCheck = manager.contentProvider.GetContent<LineObjectContent>(data.typeId);
                if (contentToCheck.intersectionPriority > contentSelected.intersectionPriority) {
                    typeId = data.typeId;
                }
            }

            if (!lineTypesOnIntersection.ContainsKey(data.typeId)) {
                lineTypesOnIntersection.Add(data.typeId, 1);
            } else {
                lineTypesOnIntersection[data.typeId]++;
            }

            IntersectionInfo currentInfo;
            if (intersectionInfos.Count == 0) {
                currentInfo = new IntersectionInfo();
                AddDataToIntersectionInfo(currentInfo, data);
                intersectionInfos.Add(currentInfo);
                return;
            }

            // looking for the same sub line intersections
            bool dataAdded = false;
            foreach (IntersectionInfo crossInfo in intersectionInfos) {
                // Only each group's first value is compared, so a group's membership depends on
                // compatibility with its first data, and the first matching group wins.
                if (manager.contentProvider.CanBeCombined(data.typeId, crossInfo.Values.First().typeId)) {
                    AddDataToIntersectionInfo(crossInfo, data);
                    dataAdded = true;
                    break;
                }
            }

            // if there is no one the same, create new sub line intersection
            if (!dataAdded) {
                currentInfo = new IntersectionInfo();
                AddDataToIntersectionInfo(currentInfo, data);
                intersectionInfos.Add(currentInfo);
            }
        }

        private void AddDataToIntersectionInfo(IntersectionInfo intersectionInfo, LineData data)
        {
            // Takes whichever endpoint of the target line is not at this position, so the angle
            // gives the direction in which the line leaves the intersection.
            Vector3 p1 = position != data.targetLine.p0 ? data.targetLine.p0 : data.targetLine.p1;

            float angle = MathHelper.GetAngle(position, p1);
            // A data whose angle already exists in this group is skipped entirely.
            // sortedLineObjects keeps only the first data at each angle across all groups: an
            // equal angle from the same type is logged, and one from a different type is not
            // added.
            if (!intersectionInfo.ContainsKey(angle)) {
                intersectionInfo.Add(angle, data);
                if (sortedLineObjects.ContainsKey(angle)) {
                    if (sortedLineObjects[angle].typeId == data.typeId) {
                        Debug.LogError("already contains angle = " + angle);
                    }
                } else {
                    sortedLineObjects.Add(angle, data);
                }
            }
        }

        public void UpdateMesh()
        {
            // Every texture and sub intersection from the previous build is destroyed first, so
            // each call rebuilds from the current data alone.
            Clear();

            Dictionary<TypeId, int> lineTypesOnIntersection = new Dictionary<TypeId, int>();
            List<IntersectionInfo> intersectionInfos = new List<IntersectionInfo>();
            // Ends up holding the dominant type chosen by PrepareData; the stencil data takes part
            // in that choice.
            TypeId typeId = null;

            foreach (LineData data in m_lineDatas) {
                PrepareData(data, intersectionInfos, lineTypesOnIntersection, ref typeId);
            }

            if (stencylLineData != null) {
                PrepareData(stencylLineData, intersectionInfos, lineTypesOnIntersection, ref typeId);
            }

            // select intersection type
            bool isCross = intersectionInfos.Count > 1;
            // More than one group means a crossing: e.g. two combinable roads form a single group
            // and give Same, while an added type that cannot be combined opens a second group and
            // gives Cross.
            intersectionType = isCross ? IntersectionType.Cross : IntersectionType.Same;

            // set up or create sub intersections from intersectionInfo
            foreach (IntersectionInfo intersectionInfo in intersectionInfos) {
                if (intersectionInfo.Count <= 0) {
                    return;
                }

                //Update line textures on the case where 2 meshed together roads are crossing each other
                //we set up one another crossing texture
                for (int index = 0; index < intersectionInfo.Values.Count; index++) {
                    LineData data = intersectionInfo.Values[index];
                    var lineObjectContent = manager.contentProvider.GetContent<LineObjectContent>(data.typeId);
                    for (int layerIndex = 0; layerIndex < lineObjectContent.layers.Count; layerIndex++) {
                        LineObjectLayerContent layerContent = lineObjectContent.layers[layerIndex];
                        if (layerContent.subLineIntersection != null) {
                            if (isCross) {
                                //if the texture is set syc ot would be shown
                                if (layerContent.subLineIntersection.crossTexture != null) {
                                    
                                    // calculate the next line to texture cut
                                    int nextDataIndex = (sortedLineObjects.IndexOfValue(data) + 1) % sortedLineObjects.Count;
                                    // The neighbour is the data at the next key of
                                    // sortedLineObjects, wrapping from the last key to the first;
                                    // e.g. with four keys, the data at index 3 pairs with the data
                                    // at index 0.
                                    LineData nextData = sortedLineObjects[sortedLineObjects.Keys[nextDataIndex]];

                                    // In a group of several data, crossTexture is placed only if
                                    // the neighbour's type can be crossed with this data's type; a
                                    // data alone in its group gets crossTexture2, turned by 180
                                    // degrees.
                                    if (intersectionInfo.Count > 1) {
                                        //check the compatibility first
                                        if (manager.contentProvider.CanBeCrossed(data.typeId, nextData.typeId)) {
                                            CreateLineTexture(layerContent.subLineIntersection.crossTexture, data, layerIndex, false);
                                        }
                                    } else {
                                        CreateLineTexture(layerContent.subLineIntersection.crossTexture2, data, layerIndex, true);
                                    }
                                }

                                //we need texture at the road end
                                if (layerContent.subLineIntersection.crossJointTexture != null) {
                                    // The joint takes its size and offset from the dominant type's
                                    // content, indexed by this data's layer index, rather than
                                    // from the data's own content.
                                    var lineContent = manager.contentProvider.GetContent<LineObjectContent>(typeId);
                                    CreateLineTextureJoint(layerContent.subLineIntersection.crossJointTexture, data, layerIndex, lineContent.sizes[layerIndex],
                                        lineContent.crossRoadJointOffset);
                                }
                            }
                        }
                    }
                }

                // Sub intersections are built only in the Same case, where there is a single
                // group, so this runs once, with one sub intersection per layer of the dominant
                // type that has sub intersection content.
                if (!isCross) {
                    // create sub intersections                    
                    var lineObjectContent = manager.contentProvider.GetContent<LineObjectContent>(typeId);
                    for (int index = 0; index < lineObjectContent.layers.Count; index++) {
                        LineObjectLayerContent layerContent = lineObjectContent.layers[index];
                        if (layerContent.subLineIntersection == null) {
                            continue;
                        }

                        var subLineIntersection =
                            CreateSubLineIntersection(typeId, layerContent.subLineIntersection, layerContent, index);
                        subLineIntersection.Setup(sortedLineObjects, intersectionInfo, layerContent, index, false, manager.contentProvider);
                    }
                }
            }
        }

        public virtual void UpdateData()
        {
            // empty by default
        }

        /// <summary>
        /// Unlike Clear, this also forgets every attached line object and data and restores both
        /// size bounds to their empty values, without raising HasBeenUpdated.
        /// </summary>
        public void Reset()
        {
            Clear();
            this.m_lineObjects.Clear();
            this.m_lineDatas.Clear();
            this.m_datasByType.Clear();
            this.m_dataByLineObject.Clear();
            m_size = float.MaxValue;
            m_maxSize = 0f;
        }

        /// <summary>
        /// Destroys the derived visuals and resets the build state, but keeps the attached lines
        /// and data so that UpdateMesh can rebuild from them.
        /// </summary>
        private void Clear()
        {
            m_simplePolygons.Clear();
            m_advancedPolygons.Clear();
            m_subLineIntersectionIndex = 0;
            this.intersectionType = IntersectionType.Same;
            sortedLineObjects.Clear();
            RemoveAllSubIntersections();
            RemoveAllLineTextures();
        }

        private void CreateLineTexture(LineTextureContent lineTextureContent, LineData data, int layerIndex, bool flip)
        {
            var lineTexture = lineTextureContent.Create(this);
            Line line = data.GetTargetLineRelatedToIntersection(this.position);
            // The rotation about Y is the negated line angle, plus 180 degrees when flip is set,
            // and the texture sits at p0 of the line taken relative to this intersection.
            lineTexture.localRotation = Quaternion.Euler(0, -line.angle + (flip ? 180 : 0), 0);
            lineTexture.position = line.p0;
            m_lineTextures.Add(lineTexture);
        }

        
        private void CreateLineTextureJoint(LineTextureContent lineTextureContent, LineData data, int layerIndex, float intersectionSize,
            float offset)
        {
            var lineTexture = lineTextureContent.Create(this);
            var line = data.GetTargetLineRelatedToIntersection(this.position);
            lineTexture.localRotation = Quaternion.Euler(0, -line.angle, 0);
            // t turns a world distance into a fraction of the line length, so the joint lands
            // intersectionSize/2 plus half the texture's y size plus offset along the line; e.g. a
            // 10-unit line, size 4, texture y 2 and offset 1 give a distance of 4 and a point at
            // 0.4.
            float t = 1 / line.Distance();
            lineTexture.position = line.GetPoint(t * (intersectionSize / 2 + lineTextureContent.size.y / 2 + offset));
            m_lineTextures.Add(lineTexture);
        }

        private SubLineIntersection CreateSubLineIntersection(TypeId typeId, SubLineIntersectionContent content, LineObjectLayerContent layerContent,
            int layerIndex)
        {
            var subLineIntersection = content.Create(typeId, this, layerContent.originalColor) as SubLineIntersection;
            subLineIntersection.name = "SubLineIntersection_" + m_subLineIntersectionIndex++;
           
            // Each layer keeps a list of all its sub intersections, but the two polygon maps keep
            // only the one created last for that layer.
            if (!subIntersections.TryGetValue(layerIndex, out List<ISubLineIntersection> sublineIntersections)) {
                sublineIntersections = new List<ISubLineIntersection>();
                subIntersections.Add(layerIndex, sublineIntersections);
            }

            sublineIntersections.Add(subLineIntersection);

            m_simplePolygons[layerIndex] = subLineIntersection.simplePolygon;
            m_advancedPolygons[layerIndex] = subLineIntersection.advancedPolygon;
            return subLineIntersection;
        }

        private void RemoveAllSubIntersections()
        {
            // Each sub intersection is destroyed before the map is cleared, so no created object
            // is left without an entry that tracks it.
            foreach (var sublineIntersections in subIntersections) {
                var intersections = sublineIntersections.Value;
                for (int i = 0; i < intersections.Count; i++) {
                    intersections[i].Destroy();
                }
            }

            subIntersections.Clear();
        }

        private void RemoveAllLineTextures()
        {
            foreach (var texture in m_lineTextures) {
                texture.Destroy();
            }

            m_lineTextures.Clear();
        }

        public void SetColor(Color color, int layerIndex)
        {
            // Throws KeyNotFoundException when the layer has no sub intersections, whereas
            // SetActive returns quietly in that case.
            var intersections = this.subIntersections[layerIndex];
            foreach (var intersection in intersections) {
                intersection.SetColor(color);
            }
        }

        #region ISnappingTarget

        public TypeId snappingTypeId => kSnappingTypeId;

        /// <summary>
        /// With two or fewer line objects there is nothing to check. Otherwise it walks
        /// neighbouring angle keys, wrapping from last to first, and succeeds once any gap reaches
        /// twice AllowedAngleBetweenLines; a pair going from above 180 to below it gets 360 added.
        /// E.g. keys 10 and 100 with an allowed angle of 30 give a gap of 90, which passes the
        /// limit of 60.
        /// </summary>
        private ErrorResult CanStartRoad()
        {
            // no logic to process
            if (lineObjects.Count <= 2) {
                return ErrorResult.NoError;
            }

            // check intersection size for compatibilities
            for (int i = 0; i < sortedLineObjects.Count; i++) {
                float angle1 = sortedLineObjects.Keys[i];
                float angle2 = sortedLineObjects.Keys[(i + 1) % sortedLineObjects.Count];

                if (angle1 > 180 && angle2 < 180)
                    angle2 += 360;
                
                if (Mathf.Abs(angle1 - angle2) >= manager.contentProvider.AllowedAngleBetweenLines * 2) {
                    return ErrorResult.NoError;
                }
            }

            return new ErrorResult(true, BuilderErrors.NotEnoughSpaceOnIntersectionError);
        }

        public ErrorResult CanBeCombined(TypeId typeId)
        {
            // Succeeds if the type combines with at least one type already present, so an
            // intersection with no data always fails this check.
            foreach (var pair in m_datasByType) {
                if (manager.contentProvider.CanBeCombined(pair.Key, typeId)) {
                    return ErrorResult.NoError;
                }
            }

            return new ErrorResult(true, BuilderErrors.IncompatibleRoadsOnIntersectionError);
        }

        private ErrorResult CanBeCrossed(TypeId typeId)
        {
            // Same pattern as CanBeCombined, using the crossing compatibility and a different
            // error.
            foreach (var pair in m_datasByType) {
                if (manager.contentProvider.CanBeCrossed(pair.Key, typeId)) {
                    return ErrorResult.NoError;
                }
            }

            return new ErrorResult(true, BuilderErrors.IncompatibleCrossingTypeError);
        }

        public SnapResult TryToSnap(Data data, Vector3 position, bool isLoading, bool snappedToAngle = false)
        {
            // The snap radius is half the sum of this intersection's smallest size and the data's
            // maxSize, or 0.01 while loading; e.g. a size of 4 and a maxSize of 6 give a radius of
            // 5. A combine error returns the requested position, while every later outcome carries
            // this intersection's position.
            var distance = Vector3.Distance(this.position, position);
            var snapTarget = data as LineData;
            float sizesSum = isLoading ? 0.01f : (m_size + snapTarget.maxSize) / 2f;
            if (distance <= sizesSum) {
                var combineErrorResult = CanBeCombined(snapTarget.typeId);
                if (!combineErrorResult.error) {
                    var crossErrorResult = CanBeCrossed(snapTarget.typeId);
                    if (!crossErrorResult.error) {
                        // With exactly two types present, a third type is refused, so the new data
                        // must match one of them.
                        if (m_datasByType.Count == 2) {
                            bool canCross = false;
                            foreach (var typeId in m_datasByType.Keys) {
                                if (typeId == snapTarget.typeId) {
                                    canCross = true;
                                    break;
                                }
                            }

                            if (!canCross) {
                                return new SnapResult(true,
                                    new ErrorResult(true, BuilderErrors.WrongCrossroadTypesOnIntersectionError), position);
                            }
                        }

                        if (m_datasByType.TryGetValue(snapTarget.typeId, out var dataList)) {
                            // A type that is already represented by two data here cannot take a
                            // third one.
                            if (dataList.Count == 2) {
                                return new SnapResult(true, new ErrorResult(true, BuilderErrors.CrossroadOnIntersectionError), position);
                            }
                        }
                    }

                    // This is also reached when the crossing check failed; the spacing check then
                    // alone decides the error.
                    var startErrorResult = CanStartRoad();
                    return new SnapResult(true, startErrorResult, this.position);
                }
                return new SnapResult(true, combineErrorResult, position);
            }

            return SnapResult.Empty;
        }

        public ErrorResult CheckAngles(Data data, bool roadStart, bool ignoreSelfData)
        {
            // The other line's crossroad check runs first and returns any error at once. With
            // ignoreSelfData, near-parallel angles within 0.01 of 0 or 180 skip the limit check.
            // t0 says whether the other line starts at this position, and it is inverted when the
            // data is not a road start, which picks the limit band.
            foreach (var other in lineObjects) {
                if (!data.Equals(other.data)) {
                    var lineData = data as LineData;
                    var angle = MathHelper.GetAngle(lineData.targetLine, other.data.targetLine);
                    var checkCrossroadAngleResult = other.CheckCrossroadAngle(lineData, angle);
                    if (checkCrossroadAngleResult.error) {
                        return checkCrossroadAngleResult;
                    }

                    const float numerousError = 0.01f;
                    if (ignoreSelfData && (Math.Abs(angle) < numerousError || Math.Abs(angle - 180) < numerousError)) {
                        continue;
                    }

                    bool t0 = other.data.targetLine.GetT(position, true) == 0;
                    var checkLimits = CheckAngleLimits(angle, roadStart ? t0 : !t0);
                    if (checkLimits.error) {
                        return checkLimits;
                    }
                }
            }

            return ErrorResult.NoError;
        }

        private ErrorResult angleLimitErrorResultError = new ErrorResult(true, BuilderErrors.AngleLimitOnIntersectionError);
        /// <summary>
        /// In the t0 case, angles within AllowedAngleBetweenLines of 0 on either side, below 360,
        /// are refused; otherwise angles within it of 180. E.g. with an allowed angle of 30, t0
        /// refuses 10 and 340, and the other case refuses 170 but not 140.
        /// </summary>
        private ErrorResult CheckAngleLimits(float angle, bool t0)
        {
            if (t0) {
                if (angle >= 0 && angle < manager.contentProvider.AllowedAngleBetweenLines) {
                    return angleLimitErrorResultError;
                }

                if (angle > 360 - manager.contentProvider.AllowedAngleBetweenLines && angle < 360) {
                    return angleLimitErrorResultError;
                }
            } else {
                if (angle < 180 + manager.contentProvider.AllowedAngleBetweenLines &&
                    angle > 180 - manager.contentProvider.AllowedAngleBetweenLines) {
                    return angleLimitErrorResultError;
                }
            }

            return ErrorResult.NoError;
        }

        public bool NeedSkipIntersectionCheck(SnappingInfo snappingInfo, LineObject roadObject)
        {
            // Crossings, and intersections that already hold this road, skip the check.
            return isCrossed || lineObjects.Contains(roadObject);
        }

        public ErrorResult CheckIntersection(Data data, SnappingInfo startSnapping, SnappingInfo endSnapping)
        {
            // There is no error when either snapping targets this intersection, when fewer than
            // two data are attached, or when either end sits exactly at this position. Otherwise
            // the line's closest point must lie at least size/2 + minSize/2 away; e.g. a size of 4
            // and a minSize of 2 require a distance of 3.
            if (startSnapping.snappedObject == this || endSnapping?.snappedObject == this || m_lineDatas.Count < 2) {
                return ErrorResult.NoError;
            }

            // road ending
            if ((startSnapping?.snappedObject != null && startSnapping.position == position) ||
                (endSnapping?.snappedObject != null && endSnapping.position == position))
                return ErrorResult.NoError;

            var lineData = data as LineData;
            var closestPoint = lineData.targetLine.GetClosestPointToPoint(position, true);
            var distance = Vector3.Distance(closestPoint, position);
            if (distance < (size / 2 + lineData.minSize / 2)) {
                return new ErrorResult(true, BuilderErrors.RoadCannotIntersectIntersectionError);
            }

            return ErrorResult.NoError;
        }

        #endregion

        #region SubLayers

        public IShapedObject shapeObject { get; private set; }
        public float objectSize => size;
        public ShapeLayer GetShapeLayer()
        {
            return ShapeLayer.Default;
        }

        public IgnoreResult NeedIgnore(ISnappedObject snappedObject)
        {
            // Line objects get a result whose first value says whether they are attached here;
            // connection points, auxiliary lines and auxiliary intersections get
            // IgnoreResult.True, and all other types get IgnoreResult.False.
            if (snappedObject.snappingTypeId == LineObject.kSnappingTypeId) {
                return new IgnoreResult(m_lineObjects.Contains((snappedObject as LineObject)), false);
            }

            if (snappedObject.snappingTypeId == LineConnectionPoint.kSnappingTypeId) {
                return IgnoreResult.True;
            }

            if (snappedObject.snappingTypeId == AuxiliaryLine.kSnappingTypeId) {
                return IgnoreResult.True;
            }

            if (snappedObject.snappingTypeId == AuxiliaryIntersection.kSnappingTypeId) {
                return IgnoreResult.True;
            }

            return IgnoreResult.False;
        }

        public bool AngleSnapping(Vector3 startPosition, Vector3 position, out Vector3 newPosition)
        {
            // Asks each attached line object for a snapped position and keeps the one closest to
            // the requested position; when none snaps, the position comes back unchanged with
            // false.
            Vector3? minDistancePosition = null;
            float minDistance = float.MaxValue;

            foreach (var dataLineObject in m_lineObjects) {
                if (dataLineObject.AngleSnapping(startPosition, position, out newPosition)) {
                    var distanceDifference = Vector3.Distance(position, newPosition);
                    if (distanceDifference < minDistance) {
                        minDistance = distanceDifference;
                        minDistancePosition = newPosition;
                    }
                }
            }

            if (minDistancePosition != null) {
                newPosition = minDistancePosition.Value;
                return true;
            }

            newPosition = position;
            return false;
        }

        public void DrawSnappingGizmo()
        {
        }

        public void Snapped(SnappingInfo snappingInfo)
        {
        }
        
        public void SetActive(bool active, int layerIndex)
        {
            if (!subIntersections.TryGetValue(layerIndex, out var intersections)) {
                return;
            }

            foreach (var subIntersection in intersections) {
                subIntersection.active = active;
            }
        }
        #endregion

        private AuxiliaryIntersectionHandler m_auxiliaryIntersectionHandler;
        
        #region IShapeObject

        public Shape GetShape(ShapeLayer mask, bool async = false)
        {
            // Uses the simple polygon keyed by the number of stored polygons minus one, and
            // returns null before any sub intersection exists.
            return m_simplePolygons.Count != 0 ? new Shape(m_simplePolygons[m_simplePolygons.Count - 1]) : null;
        }

        public virtual IEnumerator<Shape> GetShapesEnumerator(ShapeLayer mask, bool async = false)
        {
            yield return GetShape(mask, async);
        }

        public Shape[] GetShapes(ShapeLayer mask, bool async = false)
        {
            return new[] {GetShape(mask, async)};
        }

        public bool IsShapeObjectFor(GameObject gameObject)
        {
            return false;
        }

        public ShapeLayer ObstacleForLayer(GameObjectInfo.PlacementDestination objectInfoPlacementDestination)
        {
            return GetShapeLayer();
        }

        #endregion
    }
}
