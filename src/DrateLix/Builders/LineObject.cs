/*
 * Runtime object for one line segment between two endpoints, backed by a serializable entity
 * (endpoints, type id, embedded flag) and a LineData built from it, and drawn through layers
 * created from LineObjectContent, one per content layer. Most visual calls (mesh rebuilds,
 * colours, save preparation, cursor updates) fan out over those layers in list order. The manager
 * must be assigned before Init, which registers the line and its optional auxiliary line;
 * PrepareToDestroy unregisters both and destroys the layers. The snapping code decides whether
 * another line may attach to, cross or overlap this one. The construction-target code fits
 * embedded lines of a placed object onto this line and its two end intersections, and records
 * which ends snapped so that GetShape can adjust its outline.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ExtensionMethods;
using DrateLix.Structures;
using Geometry;
using UnityEngine;
using Object = UnityEngine.Object;

namespace DrateLix.Builders
{
    public class LineObject : TransformObject<LineObjectContent>, IShapedObject, ISnappedObject, IConstructionTarget
    {
        /// <summary>
        /// Type id reported through snappingTypeId; OldAcceptsInput compares a snap result against
        /// it to reject a free end that lands on another LineObject.
        /// </summary>
        public static TypeId kSnappingTypeId = "LineObject";

        /// <summary>
        /// Working geometry (target line, sizes, angle, embedded flag). It is rebuilt from the
        /// entity endpoints by Init and UpdateDataAndMesh, so the entity stays the persisted source
        /// of the endpoints.
        /// </summary>
        public LineData data;

        /// <summary>
        /// The two end intersections, with index 0 as the first end and index 1 as the second. Many
        /// members below index both entries directly, so they expect the list to hold two items
        /// before they run.
        /// </summary>
        [HideInInspector]
        public List<LineIntersection> intersections = new List<LineIntersection>();
        /// <summary>
        /// Not serialized; the constructor rebuilds it from the content, one layer per content
        /// layer, in the same order.
        /// </summary>
        [System.NonSerialized]
        public List<LineObjectLayer> layers = new List<LineObjectLayer>();

        [HideInInspector]
        public LineObjectEntity entity;

        [HideInInspector]
        public ILineBuilder manager;

        [HideInInspector]
        public List<EmbeddedLine> relatedEmbeddedLine = new List<EmbeddedLine>();
        public LineIntersection intersection1 => intersections[0];

        public LineIntersection intersection2 => intersections[1];

        public bool hasIntersection1 => intersections.Count > 0;
        public bool hasIntersection2 => intersections.Count > 1;

        /// <summary>
        /// Intersections that the stencil's start and end snapped to during the last input check.
        /// GetShape reads them, so they reflect the most recent CanAcceptInput or OldAcceptsInput
        /// call.
        /// </summary>
        private LineIntersection m_snappedIntersection1 = null;
        private LineIntersection m_snappedIntersection2 = null;

        /// <summary>
        /// Persisted state of the line: its two endpoints, its type id and whether it is embedded.
        /// SerializableVector3 fields let the endpoints be saved with the entity.
        /// </summary>
        [System.Serializable]
        public class LineObjectEntity : GlobalEntity
        {
            public SerializableVector3 p0;
            public SerializableVector3 p1;
            public TypeId typeId;
            public bool embedded;

            public LineObjectEntity(Vector3 p0, Vector3 p1, TypeId typeId, bool embedded = false)
            {
                this.p0 = p0;
                this.p1 = p1;
                this.typeId = typeId;
                this.embedded = embedded;
            }
        }

        private AuxiliaryLine auxiliaryLine;
        private LineObjectContent content;

        public bool internalObject = false;

        private bool m_onlyMainLayer = false;

        #region Creation

        /// <summary>
        /// Builds the LineData from the entity endpoints and the content sizes, then asks each
        /// content layer to create its runtime layer, passing the layer index so each layer knows
        /// its position in the list.
        /// </summary>
        public LineObject(LineObjectEntity entity, LineObjectContent content) : base(content, null, Vector3.zero, Quaternion.identity)
        {
            this.entity = entity;
            this.content = content;
            this.data = new LineData(entity.p0, entity.p1, entity.typeId, content.sizes);

            for (int i = 0; i < content.layers.Count; i++)
            {
                var mainLayerContent = content.layers[i];
                var mainLayer = mainLayerContent.Create(this, this.data, i);
                layers.Add(mainLayer);
            }
        }

        /// <summary>
        /// Swaps the type and geometry in place. Layers are matched by index, so the new content
        /// must not have more layers than the line already holds, or layers[i] goes out of range.
        /// </summary>
        public void ChangeContent(LineObjectContent content, LineData data)
        {
            this.entity.typeId = content.typeId;
            this.data = data;

            for (int i = 0; i < content.layers.Count; i++)
            {
                var layerContent = content.layers[i];
                layers[i].ChangeContent(layerContent, data);
            }
        }

        /// <summary>
        /// Re-applies the entity endpoints and embedded flag to the data before registering, so the
        /// manager sees current geometry. The auxiliary line is created only when the content
        /// defines one, and it follows this line's target line.
        /// </summary>
        public override void Init()
        {
            base.Init();

            data.UpdatePoints(entity.p0, entity.p1);
            data.SetEmbedded(entity.embedded);

            manager.Register(this);

            if (content.auxiliaryLine != null)
            {
                auxiliaryLine = content.auxiliaryLine.Create(this, manager, typeId, data.targetLine);
                manager.Register(auxiliaryLine);
            }
        }

        public virtual void LateInit()
        {
        }

        /// <summary>
        /// Reverses Init. It unregisters from the manager first, then unregisters and destroys the
        /// auxiliary line if one exists, and finally destroys every layer.
        /// </summary>
        public virtual void PrepareToDestroy()
        {
            manager.Unregister(this);

            if (auxiliaryLine != null)
            {
                manager.Unregister(auxiliaryLine);
                auxiliaryLine.Destroy();
            }

            for (int i = 0; i < layers.Count; i++)
            {
                layers[i].Destroy();
            }
        }

        /// <summary>
        /// Projects the given position onto the target line to get its parameter, stores that as t0
        /// and rebuilds every layer mesh so they use it.
        /// </summary>
        public void SetT(Vector3 tPos)
        {
            var t = data.targetLine.GetT(tPos);
            this.data.t0 = t;

            this.UpdateMesh();
        }

        public void ApplyRegularTextures()
        {
            for (int i = 0; i < layers.Count; i++)
            {
                layers[i].SetOriginalMaterialColor();
            }
        }

        public void ApplyGlowTextures()
        {
            for (int i = 0; i < layers.Count; i++)
            {
                layers[i].SetBlueMaterialColor();
            }
        }

        #endregion


        #region Line building

        /// <summary>
        /// Re-derives the data points from the stored entity endpoints, then rebuilds the meshes;
        /// use this after the entity has been changed directly.
        /// </summary>
        public void UpdateDataAndMesh()
        {
            data.UpdatePoints(entity.p0, entity.p1);

            UpdateMesh();
        }

        /// <summary>
        /// Writes the new endpoints into the entity before updating the data, so that saved state
        /// and the displayed geometry stay the same.
        /// </summary>
        public void UpdateDataAndMesh(Vector3 p0, Vector3 p1)
        {
            entity.p0 = p0;
            entity.p1 = p1;

            data.UpdatePoints(p0, p1);

            UpdateMesh();
        }

        /// <summary>
        /// The force flag is passed unchanged to each layer, which decides for itself what a forced
        /// rebuild means.
        /// </summary>
        public void UpdateMesh(bool force = false)
        {
            for (int i = 0; i < layers.Count; i++)
            {
                layers[i].UpdateMesh(force);
            }
        }

        #endregion


        #region Events

        public void SetBlueMaterialColor()
        {
            for (int i = 0; i < layers.Count; i++)
            {
                layers[i].SetBlueMaterialColor();
            }
        }

        public void SetRedMaterialColor()
        {
            for (int i = 0; i < layers.Count; i++)
            {
                layers[i].SetRedMaterialColor();
            }
        }

        public void SetOriginalMaterialColor()
        {
            for (int i = 0; i < layers.Count; i++)
            {
                layers[i].SetOriginalMaterialColor();
            }
        }

        public virtual void PrepareToSave()
        {
            for (int i = 0; i < layers.Count; i++)
            {
                layers[i].PrepareToSave();
            }
        }

        /// <summary>
        /// Only layers whose content sets needUpdateCursor receive the cursor position; the others
        /// are skipped.
        /// </summary>
        public void UpdateCursorForIntersection(Vector3 intersectionPosition, bool hasIntersection)
        {
            for (int i = 0; i < layers.Count; i++)
            {
                var layer = layers[i];
                if (layer.content.needUpdateCursor)
                    layer.UpdateCursorForIntersection(intersectionPosition, hasIntersection);
            }
        }

        /// <summary>
        /// Setting this to true hides the additional layers at once. Setting it back to false does
        /// not show them again; ShowAdditionalLayers(true) has to be called for that.
        /// </summary>
        public bool onlyMainLayer
        {
            get => this.m_onlyMainLayer;
            set
            {
                this.m_onlyMainLayer = value;
                if (value == true)
                {
                    this.ShowAdditionalLayers(false);
                }
            }
        }

        /// <summary>
        /// Only layers marked hideInPlayMode are toggled, and they stay hidden while onlyMainLayer
        /// is set. When both end intersections exist, the matching layer index on each intersection
        /// is switched along with the layer.
        /// </summary>
        public void ShowAdditionalLayers(bool show)
        {
            for (int i = 0; i < layers.Count; i++)
            {
                var layer = layers[i];
                if (layer.content.hideInPlayMode)
                {
                    var isActive = show && !this.onlyMainLayer;
                    layer.active = isActive;

                    if (this.intersections.Count == 2)
                    {
                        this.intersection1.SetActive(isActive, i);
                        this.intersection2.SetActive(isActive, i);
                    }
                }
            }
        }

        #endregion


        #region Snapping

        public TypeId typeId => data.typeId;

        public TypeId snappingTypeId => kSnappingTypeId;

        /// <summary>
        /// Returns an error only when this line is embedded and cannot be split while the incoming
        /// data is non-null and not embedded. A null argument, a non-embedded self, or embedded
        /// incoming data always pass.
        /// </summary>
        private ErrorResult CanStartRoad(LineData data)
        {
            if (data == null || !this.data.embedded || data.embedded)
                return ErrorResult.NoError;

            if (this.data.embedded && this.data.canBeSplit)
                return ErrorResult.NoError;

            return new ErrorResult(true, BuilderErrors.StartFromEmbeddedRoadError);
        }

        /// <summary>
        /// Snaps a point to this line when it lies within half the combined max sizes of the two
        /// lines, or within 0.01 while loading. For example, max sizes 4 and 2 give a radius of 3.
        /// A line of a type that cannot combine or cross this one never snaps, and its own data is
        /// ignored.
        /// </summary>
        public SnapResult TryToSnap(Data data, Vector3 position, bool isLoading, bool snappedToAngle = false)
        {
            if (data != this.data)
            {
                var roadData = data as LineData;

                float dataMaxSize = 0;
                if (data != null)
                {
                    if (!manager.contentProvider.CanBeCombinedOrCrossing(typeId, roadData.typeId))
                    {
                        return SnapResult.Empty;
                    }

                    dataMaxSize = roadData.maxSize;
                }

                var closestPoint = this.data.targetLine.GetClosestPointToPoint(position);

                var dist = Vector3.Distance(closestPoint, position);
                // While loading, the tolerance is fixed at 0.01 so saved endpoints reattach only
                // where they already touch the line.
                var a = isLoading ? 0.01f : (this.data.maxSize + dataMaxSize) / 2;
                if (dist < a)
                {
                    // Lines of a different type also need CheckIfPossibleToSnap, which subclasses
                    // can override to refuse them.
                    if (data != null && roadData.typeId != typeId && !this.CheckIfPossibleToSnap())
                    {
                        return SnapResult.Empty;
                    }

                    ErrorResult startError = this.CanStartRoad(roadData);
                    if (startError.error)
                    {
                        return new SnapResult(true, startError, closestPoint);
                    }

                    // When angle snapping is active and the incoming line is not parallel to this
                    // one, the snap point becomes the place where this line meets a ray from the
                    // incoming start through the cursor. That ray is twice the incoming length, so
                    // the crossing stays on the angle the user chose instead of the nearest point.
                    if (data != null)
                    {
                        float angle = MathHelper.GetAngle(roadData.targetLine.p0, position); ;
                        Line checkingLine = new Line(roadData.targetLine.p0, MathHelper.PointOnCircle(roadData.targetLine.length * 2, angle, roadData.targetLine.p0)); ;

                        // Angles are rounded to two decimals and reduced modulo 180, so opposite
                        // directions count as parallel. For example, 45 and 225 both reduce to 45
                        // and skip the intersection step.
                        if (Math.Abs(Math.Round(checkingLine.angle, 2) % 180 - Math.Round(this.data.targetLine.angle, 2) % 180) > 0.01f)
                        {
                            Vector3 intersection = default;
                            bool hasIntersection = snappedToAngle && Utils.CheckIntersections(this.data.targetLine, checkingLine, out intersection);
                            if (hasIntersection)
                            {
                                return new SnapResult(true, ErrorResult.NoError, intersection);
                            }

                        }
                    }
                    return new SnapResult(true, startError, closestPoint);
                }

            }

            return SnapResult.Empty;
        }


        /// <summary>
        /// Hook for subclasses; the base class allows snapping lines of any combinable type.
        /// </summary>
        protected virtual bool CheckIfPossibleToSnap()
        {
            return true;
        }

        /// <summary>
        /// Uses the unsigned smallest angle between the two target lines, which is between 0 and
        /// 180. The crossroad rule is checked first, then the general limits. With ignoreSelfData
        /// set, nothing is checked.
        /// </summary>
        public ErrorResult CheckAngles(Data data, bool roadStart, bool ignoreSelfData)
        {
            if (ignoreSelfData)
                return ErrorResult.NoError;

            var roadData = data as LineData;

            float angle = Mathf.Abs(Mathf.DeltaAngle(roadData.targetLine.angle, this.data.targetLine.angle));
            var crossroadAngleError = CheckCrossroadAngle(roadData, angle);

            if (crossroadAngleError.error)
                return crossroadAngleError;

            return CheckAngleLimits(angle);
        }

        private readonly ErrorResult angleLimitAngleResultError = new ErrorResult(true, BuilderErrors.AngleBetweenRoadsError);
        /// <summary>
        /// Rejects angles that are too sharp on either side. For example, with an allowed value of
        /// 30, the angles 20 and 160 fail while 90 passes.
        /// </summary>
        private ErrorResult CheckAngleLimits(float angle)
        {
            if (angle < manager.contentProvider.AllowedAngleBetweenLines)
            {
                return angleLimitAngleResultError;
            }

            if (angle > 180 - manager.contentProvider.AllowedAngleBetweenLines)
            {
                return angleLimitAngleResultError;
            }

            return ErrorResult.NoError;
        }

        /// <summary>
        /// When the two types can cross, the angle is rounded to a whole degree and must then be
        /// exactly 90 modulo 180. For example, 89.6 becomes 90 and passes, while 89.4 becomes 89
        /// and fails. Types that cannot cross are not checked here.
        /// </summary>
        public ErrorResult CheckCrossroadAngle(LineData data, float angle)
        {
            bool canBeCrossed = manager.contentProvider.CanBeCrossed(data.typeId, this.data.typeId);
            if (canBeCrossed)
            {
                angle = (int)Math.Round(angle, 0);

                float test = angle % 180;
                if (!(test < 90.01f && test > 89.99f))
                {
                    return new ErrorResult(true, BuilderErrors.AngleOnCrossroadError);
                }
            }

            return ErrorResult.NoError;
        }


        #region More Snapping Complex Logic

        /// <summary>
        /// The overlap test is skipped when an end of the new line snapped onto this line itself,
        /// or onto an intersection that asks for the test to be skipped for this line.
        /// </summary>
        private bool NeedSkipIntersectionCheck(SnappingInfo snappingInfo, LineObject lineObject)
        {
            if (snappingInfo == null || snappingInfo.snappedObject == null)
                return false;

            if (snappingInfo.snappedObject.snappingTypeId == LineIntersection.kSnappingTypeId && (snappingInfo.snappedObject as LineIntersection).NeedSkipIntersectionCheck(snappingInfo, lineObject))
                return true;

            return snappingInfo.snappedObject == this;
        }

        /// <summary>
        /// Compares the outline of the new line, built from its biggest layer with both end flags
        /// set, against this line's outline. For each end, this line's flag is set when that
        /// intersection holds only one line object. Any overlap or containment is reported as a
        /// roads-intersection error. Both intersections must exist when the test is reached.
        /// </summary>
        public ErrorResult CheckIntersection(Data data, SnappingInfo startSnapping, SnappingInfo endSnapping)
        {
            if (data == this.data)
                return ErrorResult.NoError;

            if (NeedSkipIntersectionCheck(startSnapping, this))
                return ErrorResult.NoError;
            if (NeedSkipIntersectionCheck(endSnapping, this))
                return ErrorResult.NoError;

            var stencilShape = (data as LineData).GetShape((data as LineData).indexOfBiggestLayer, true, true);
            var roadShape = this.data.GetShape(this.data.indexOfBiggestLayer, intersection1.lineObjects.Count == 1, intersection2.lineObjects.Count == 1);
            if (stencilShape.IntersectsWith(roadShape, PolygonsRelation.Intersects | PolygonsRelation.Contains))
            {
                return new ErrorResult(true, BuilderErrors.RoadsIntersectionError);
            }

            return ErrorResult.NoError;
        }


        #endregion


        #endregion

        #region IConstructionTarget

        public bool ShouldIgnoreCollision(IConstructionObject constructionObject, IConstructionTarget constructionTarget)
        {
            return false;
        }

        /// <summary>
        /// Reused result list; CanAcceptInput returns this same instance and clears it on the next
        /// call, so callers must not keep it across calls.
        /// </summary>
        List<TargetInputResult> m_cachedResults = new List<TargetInputResult>();

        /// <summary>
        /// Gathers a placement for each embedded line of the object being built that can attach to
        /// this line. Embedded lines without the 90-degree restriction go through OldAcceptsInput,
        /// and if any of them is rejected the whole call returns null. Restricted lines are aligned
        /// to the object's snapped rotation and added only when close enough. Returns null when
        /// snapping is disabled, the object is not a CreationManager with an
        /// EmbeddedLinesController, or nothing matched.
        /// </summary>
        public List<TargetInputResult> CanAcceptInput(IConstructionObject constructionObject, InputData inputData, bool strict)
        {
            if (data.ignoreSnapping)
                return null;

            var creationManager = constructionObject as CreationManager;
            if (creationManager == null)
                return null;

            var embeddedLineController = creationManager.GetComponent<EmbeddedLinesController>();
            if (embeddedLineController == null)
                return null;

            m_snappedIntersection1 = null;
            m_snappedIntersection2 = null;

            Vector3 position = inputData.position;

            float rotationStep = 90;

            var currentEulerZ = data.angle;
            var remainingAngle = currentEulerZ % rotationStep;
            var currentEuler = constructionObject.rotation.eulerAngles.y;
            // Rounds the object's yaw to the nearest quarter turn measured relative to this line's
            // angle, so angleEuler plus remainingAngle is a multiple of 90. For example, a line
            // angle of 30 and a yaw of 100 give floor((130 + 45) / 90) * 90 - 30 = 60.
            var angleEuler = (Mathf.Floor((((currentEuler + remainingAngle) % 360) + rotationStep / 2) / rotationStep) * rotationStep) - remainingAngle;

            Quaternion rotation = Quaternion.Euler(0, angleEuler, 0);

            m_cachedResults.Clear();

            for (int i = 0; i < embeddedLineController.embeddedLines.Count; i++)
            {
                EmbeddedLine embeddedLine = embeddedLineController.embeddedLines[i];
                if (embeddedLine.ignoreSnapping)
                    continue;

                if (!manager.contentProvider.CanBeCombined(embeddedLine.typeId, data.typeId))
                {
                    continue;
                }

                // An embedded line with both ends excluded from snapping cannot attach, so it is
                // skipped.
                if (embeddedLine.ignoreSnappingForStart && embeddedLine.ignoreSnappingForEnd)
                    continue;

                TargetInputResult result = null;

                if (!embeddedLine.snapping90DegreesRestriction)
                {
                    result = OldAcceptsInput(embeddedLine, constructionObject, inputData, strict);

                    if (result != null)
                    {
                        m_cachedResults.Add(result);
                    }
                    else
                    {
                        return null;
                    }
                }
                else
                {
                    Vector3 lineStart = embeddedLine.lineStart.localPosition + embeddedLine.transform.localPosition;
                    Vector3 lineEnd = embeddedLine.lineEnd.localPosition + embeddedLine.transform.localPosition;

                    Vector3 unSnappedPointStart = position + rotation * lineStart;
                    Vector3 unSnappedPointEnd = position + rotation * lineEnd;

                    Vector3 snappingPoint;
                    Vector3 stencilClosestPoint;

                    // When both ends may snap, the end nearer to this line is used; otherwise the
                    // end that is still allowed is used.
                    if (!embeddedLine.ignoreSnappingForStart && !embeddedLine.ignoreSnappingForEnd)
                    {
                        Vector3 snStart = data.targetLine.GetClosestPointToPoint(unSnappedPointStart);
                        Vector3 snEnd = data.targetLine.GetClosestPointToPoint(unSnappedPointEnd);

                        float distanceToStart = Vector3.Distance(snStart, unSnappedPointStart);
                        float distanceToEnd = Vector3.Distance(snEnd, unSnappedPointEnd);
                        snappingPoint = distanceToStart < distanceToEnd ? unSnappedPointStart : unSnappedPointEnd;
                        stencilClosestPoint = distanceToStart < distanceToEnd ? snStart : snEnd;
                    }
                    else
                    {
                        snappingPoint = embeddedLine.ignoreSnappingForStart ? unSnappedPointEnd : unSnappedPointStart;
                        stencilClosestPoint = data.targetLine.GetClosestPointToPoint(snappingPoint);
                    }


                    float distance = Vector3.Distance(snappingPoint, stencilClosestPoint);
                    // The chosen end must lie within half the sum of the embedded line size and
                    // this line's max size.
                    float maxAllowedSize = (embeddedLine.GetSize() + data.maxSize) / 2;
                    if (distance <= maxAllowedSize)
                    {
                        // Shifts the object by the offset that moves the chosen end onto this
                        // line. An intersection snap from TryToSnapPoint overrides that position,
                        // and an end that lands on a crossed intersection rejects the whole input.
                        Vector3 delta = inputData.position - snappingPoint;

                        Vector3 unSnapPos = stencilClosestPoint + delta;

                        Vector3 snapResult;
                        LineIntersection snappedIntersection;
                        Vector3 resultPosition = unSnapPos;

                        if (TryToSnapPoint(position, snappingPoint, true, out snapResult, out snappedIntersection))
                        {
                            resultPosition = snapResult;
                            if (snappedIntersection != null && snappedIntersection.isCrossed)
                                return null;
                        }

                        // In strict mode the result counts only if the creation manager already
                        // sits within 0.01 of the computed position.
                        if (strict && Vector3.Distance(creationManager.position, resultPosition) > 0.01f)
                        {
                            return null;
                        }

                        result = new TargetInputResult(embeddedLine, distance, new TransformInfo(rotation, resultPosition), false);

                        m_cachedResults.Add(result);
                    }

                }
            }

            if (m_cachedResults.Count > 0)
                return m_cachedResults;

            return null;
        }

        /// <summary>
        /// Fits a single embedded line: it faces the object toward the nearest point on this line,
        /// moves the stencil so it sits on the line, then tries to snap its start and end to this
        /// line or its end intersections. It returns a placement only when the snapped ends pass
        /// the crossing, spacing, overlap and angle checks below, and null otherwise.
        /// </summary>
        private TargetInputResult OldAcceptsInput(EmbeddedLine embeddedLine, IConstructionObject constructionObject, InputData inputData, bool strict)
        {
            var creationManager = constructionObject as CreationManager;
            if (creationManager == null)
                return null;

            m_snappedIntersection1 = null;
            m_snappedIntersection2 = null;
            float lerpVal = 0.5f;
            Vector3 rotationAddition = new Vector3(0, 0, 0);

            bool snapping90 = embeddedLine.snapping90DegreesRestriction;
            if (snapping90)
            {
                if (this.data.embedded)
                    return null;

                // With the 90-degree restriction, the reference point becomes the stencil end
                // instead of its midpoint, and the rotation turns another quarter turn.
                lerpVal = 1.0f;
                rotationAddition = Vector3.up * 90;
            }

            Vector3 position = inputData.position;

            {
                Vector3 snappedPosition = this.data.targetLine.GetClosestPointToPoint(position, false);
                Quaternion snappedRotation = Quaternion.LookRotation(snappedPosition - position);
                snappedRotation.eulerAngles += rotationAddition;

                Vector3 lineStart = embeddedLine.lineStart.localPosition + embeddedLine.transform.localPosition;
                Vector3 lineEnd = embeddedLine.lineEnd.localPosition + embeddedLine.transform.localPosition;

                Vector3 unSnappedPointStart = position + snappedRotation * lineStart;
                Vector3 unSnappedPointEnd = position + snappedRotation * lineEnd;

                Vector3 center = Vector3.Lerp(unSnappedPointStart, unSnappedPointEnd, lerpVal);

                float distanceToAverageCenter = Vector3.Distance(center, position);

                // If the cursor is within the line's max size of being as close to the line as the
                // stencil centre is to the cursor, the object is moved so that its centre lands on
                // the nearest line point. Both end points are then recomputed from the new
                // position.
                if (Vector3.Distance(snappedPosition, position) - this.data.maxSize <= distanceToAverageCenter)
                {
                    position += snappedPosition - center;

                    unSnappedPointStart = position + snappedRotation * lineStart;
                    unSnappedPointEnd = position + snappedRotation * lineEnd;
                }

                Vector3 snappedFirstPosition;
                Vector3 snappedSecondPosition;

                bool isFirstSnapped = TryToSnapPoint(position, unSnappedPointStart, false, out snappedFirstPosition, out m_snappedIntersection1);
                bool isSecondSnapped = TryToSnapPoint(position, unSnappedPointEnd, false, out snappedSecondPosition, out m_snappedIntersection2);

                // Both end intersections must exist, because the spacing checks below read
                // intersection1 and intersection2.
                if (intersections.Count < 2)
                    return null;

                float averageSize = (intersection1.size + intersection2.size) / 2;
                float stencilWidth = Vector3.Distance(lineStart, lineEnd);

                // When the line length is within the average intersection size of the stencil
                // width, each stencil end may jump to its nearest intersection. That happens only
                // if the two intersections differ and the summed distances stay under 1.5 times
                // their summed sizes; for example, sizes 2 and 2 allow a total of up to 6.
                if (!snapping90 && Math.Abs(this.data.targetLine.Distance() - stencilWidth) < averageSize)
                {
                    float firstPosDistance;
                    LineIntersection firstIntersection = ClosestIntersection(unSnappedPointStart, out firstPosDistance);

                    float secondPosDistance;
                    LineIntersection secondIntersection = ClosestIntersection(unSnappedPointEnd, out secondPosDistance);

                    if (firstIntersection != null && secondIntersection != null &&
                        firstIntersection != secondIntersection && firstPosDistance + secondPosDistance < (firstIntersection.size + secondIntersection.size) * 1.5f)
                    {
                        snappedFirstPosition = position + firstIntersection.position - unSnappedPointStart;
                        snappedSecondPosition = position + secondIntersection.position - unSnappedPointEnd;
                        isFirstSnapped = isSecondSnapped = true;
                        m_snappedIntersection1 = firstIntersection;
                        m_snappedIntersection2 = secondIntersection;
                    }
                }

                if (!isFirstSnapped && !isSecondSnapped)
                    return null;

                // Both ends are on the line. If neither reached an intersection, the placement is
                // refused when a crossed intersection lies too close to either stencil end.
                if (isFirstSnapped && isSecondSnapped)
                {
                    if (m_snappedIntersection1 == null && m_snappedIntersection2 == null)
                    {
                        if (intersection1.isCrossed)
                        {
                            var intersectionSize = (intersection1.maxSize + this.data.maxSize) / 2;
                            if ((GetDistanceToClosestIntersection(intersection1.position, unSnappedPointStart, unSnappedPointEnd) < intersectionSize))
                            {
                                return null;
                            }
                        }

                        if (intersection2.isCrossed)
                        {
                            var intersectionSize = (intersection2.maxSize + this.data.maxSize) / 2;
                            if ((GetDistanceToClosestIntersection(intersection2.position, unSnappedPointStart, unSnappedPointEnd) < intersectionSize))
                            {
                                return null;
                            }
                        }
                    }

                    // When both ends snapped to intersections, those intersections may be closer
                    // together than the stencil ends by no more than 0.1; otherwise the stencil
                    // would not fit between them.
                    if (!snapping90 && m_snappedIntersection1 != null && m_snappedIntersection2 != null)
                    {
                        var distanceBetweenIntersections = Vector3.Distance(m_snappedIntersection1.position, m_snappedIntersection2.position);
                        var distanceBetweenStencilPoints = Vector3.Distance(unSnappedPointStart, unSnappedPointEnd);
                        if (distanceBetweenIntersections - distanceBetweenStencilPoints < -0.1f)
                            return null;
                    }

                    // The placement follows the snapped end nearest the projected cursor point, or
                    // the only end that reached an intersection. Two ends snapped to the same
                    // intersection use the second end's position.
                    if (m_snappedIntersection1 != null && m_snappedIntersection2 != null)
                    {
                        if (m_snappedIntersection1 != m_snappedIntersection2)
                        {
                            float distance1 = Vector3.Distance(snappedPosition, snappedFirstPosition);
                            float distance2 = Vector3.Distance(snappedPosition, snappedSecondPosition);
                            position = distance1 < distance2 ? snappedFirstPosition : snappedSecondPosition;
                        }
                        else
                        {
                            position = snappedSecondPosition;
                        }
                    }
                    else if (m_snappedIntersection1 != null)
                    {
                        position = snappedFirstPosition;
                    }
                    else if (m_snappedIntersection2 != null)
                    {
                        position = snappedSecondPosition;
                    }
                }
                else
                {
                    Vector3 snappedLinePoint = Vector3.zero;
                    Vector3 unSnappedPointTest = Vector3.zero;
                    Vector3 newLineStartPoint = Vector3.zero;
                    Vector3 newLineEndPoint = Vector3.zero;
                    LineIntersection testIntersection = null;
                    bool isLeft = false;

                    if (m_snappedIntersection1 != null)
                    {
                        position = snappedFirstPosition;
                        newLineStartPoint = position + snappedRotation * lineStart;
                        newLineEndPoint = position + snappedRotation * lineEnd;
                        snappedLinePoint = newLineStartPoint;
                        unSnappedPointTest = newLineEndPoint;
                        testIntersection = m_snappedIntersection1;
                        isLeft = true;
                    }
                    else if (m_snappedIntersection2 != null)
                    {
                        position = snappedSecondPosition;
                        newLineStartPoint = position + snappedRotation * lineStart;
                        newLineEndPoint = position + snappedRotation * lineEnd;

                        snappedLinePoint = newLineEndPoint;
                        unSnappedPointTest = newLineStartPoint;
                        testIntersection = m_snappedIntersection2;
                        isLeft = false;
                    }
                    else
                    {
                        return null;
                    }

                    Line stencilLine = new Line(unSnappedPointStart, unSnappedPointEnd);

                    // Any line already meeting the chosen intersection must not have an endpoint
                    // strictly inside the stencil.
                    foreach (LineData lineData in testIntersection.lineDatas)
                    {
                        if (!CheckIfPossibleToPlace(stencilLine, lineData.targetLine))
                            return null;
                    }

                    var testData = new LineData(newLineStartPoint, newLineEndPoint, embeddedLine.typeId, this.data.sizes);
                    if (testIntersection.CheckAngles(testData, isLeft, true).error)
                        return null;

                    // If the free end snaps to another LineObject, the placement is refused. If it
                    // snaps to anything else, the snap point must be collinear with the stencil
                    // (angle 0 or 180) and at least the stencil length away from the snapped end,
                    // within 0.1.
                    var snappingInfo = manager.SnapToNearest(testData, unSnappedPointTest);
                    if (snappingInfo.isSnapped)
                    {
                        if (snappingInfo.snappedObject.snappingTypeId == kSnappingTypeId)
                            return null;

                        var newDataLine = new Line(newLineStartPoint, newLineEndPoint);
                        var snappingLine = new Line(snappedLinePoint, snappingInfo.position);
                        var angle = MathHelper.GetAngle(newDataLine, snappingLine);
                        if (Math.Abs(angle) > 0.01f && Math.Abs(angle - 180) > 0.01f)
                            return null;

                        var dir = Vector3.Distance(snappedLinePoint, snappingInfo.position);
                        var newDataSize = Vector3.Distance(unSnappedPointStart, unSnappedPointEnd);
                        if (dir - newDataSize < -0.1f)
                            return null;
                    }
                    else
                    {
                        // With no snap for the free end, the placement is refused if a line at the
                        // intersection has both endpoints on the new line, since that line would
                        // then lie along it.
                        for (int i = 0; i < testIntersection.lineObjects.Count; i++)
                        {
                            LineObject line = testIntersection.lineObjects[i];
                            bool checkP0 = MathHelper.PointIsOnTheLine(newLineStartPoint, newLineEndPoint, line.data.targetLine.p0);
                            bool checkP1 = MathHelper.PointIsOnTheLine(newLineStartPoint, newLineEndPoint, line.data.targetLine.p1);

                            if (checkP0 && checkP1)
                                return null;
                        }
                    }
                }

                return new TargetInputResult(embeddedLine, 0, new TransformInfo(snappedRotation, position), false);
            }
        }

        /// <summary>
        /// Returns the smaller of the two distances from the intersection to the two given points.
        /// </summary>
        private float GetDistanceToClosestIntersection(Vector3 intersectionPosition, Vector3 fromPoint, Vector3 endPoint)
        {
            float distanceStart = Vector3.Distance(intersectionPosition, fromPoint);
            float distanceEnd = Vector3.Distance(intersectionPosition, endPoint);

            return distanceStart < distanceEnd ? distanceStart : distanceEnd;
        }

        /// <summary>
        /// Projects both endpoints of the other line onto the stencil; a parameter strictly between
        /// 0.01 and 0.99 means that endpoint falls inside the stencil span, and placement is
        /// refused.
        /// </summary>
        private bool CheckIfPossibleToPlace(Line stencilLine, Line line)
        {
            var t = stencilLine.GetT(line.p0);
            if (t > 0.01f && t < 0.99f)
                return false;

            var t2 = stencilLine.GetT(line.p1);
            if (t2 > 0.01f && t2 < 0.99f)
                return false;

            return true;
        }

        public void AcceptInput(IConstructionObject constructionObject)
        {
        }

        /// <summary>
        /// Picks whichever end intersection is nearer to the position, with ties going to
        /// intersection2, and reports that distance. Both intersections must exist.
        /// </summary>
        LineIntersection ClosestIntersection(Vector3 position, out float distance)
        {

            var positionIntersection1 = Vector3.Distance(intersection1.position, position);
            var positionIntersection2 = Vector3.Distance(intersection2.position, position);

            var foundIntersection = positionIntersection1 < positionIntersection2 ? intersection1 : intersection2;

            distance = Vector3.Distance(foundIntersection.position, position);
            return foundIntersection;
        }

        /// <summary>
        /// Works only with exactly two intersections. A point within this line's max size is moved
        /// to its nearest line point, or to intersection 0 or else 1 when that point lies within
        /// the intersection's maxSize (when maxSize is true) or its size. The output translates
        /// worldPoint by the same offset as the end point, and the method returns true even when no
        /// intersection was hit.
        /// </summary>
        private bool TryToSnapPoint(Vector3 worldPoint, Vector3 rotatedUnsnappedPoint, bool maxSize, out Vector3 newPosition, out LineIntersection snappedIntersection)
        {
            snappedIntersection = null;
            newPosition = Vector3.zero;

            if (intersections.Count != 2)
            {
                return false;
            }

            Vector3 closestPoint = this.data.targetLine.GetClosestPointToPoint(rotatedUnsnappedPoint);

            float objectSize = this.data.maxSize;

            if (Vector3.Distance(rotatedUnsnappedPoint, closestPoint) < objectSize)
            {
                Vector3 position = closestPoint;
                LineIntersection intersection = intersections[0];

                if (Vector3.Distance(intersection.position, closestPoint) < (maxSize ? intersection.maxSize : intersection.size))
                {
                    position = intersection.position;
                    snappedIntersection = intersection;
                }
                else
                {
                    var secondIntersection = intersections[1];
                    if (Vector3.Distance(secondIntersection.position, position) < (maxSize ? secondIntersection.maxSize : secondIntersection.size))
                    {
                        position = secondIntersection.position;
                        snappedIntersection = secondIntersection;
                    }
                }

                var snappedPosition = worldPoint + position - rotatedUnsnappedPoint;
                newPosition = snappedPosition;
                return true;
            }

            return false;
        }

        public float objectSize => data.maxSize;

        public void DiscardLastChanges()
        {
        }

        public void ApplyLastChanges()
        {
        }

        public void ReceiveObject(IGameObjectInfo objectInfo, ObjectEditor objectEditor)
        {
        }

        public void SetupObjectEditor(ObjectEditor objectEditor, CreationManager creationManager)
        {
        }

        public ShapeLayer GetShapeLayer()
        {
            return ShapeLayer.Road;
        }

        /// <summary>
        /// Builds the outline of the biggest layer at this object's position and rotation. An end
        /// flag is true unless that end has an intersection holding more than one line, and it is
        /// forced false when a stencil end snapped to that intersection during the last input
        /// check.
        /// </summary>
        public Shape GetShape(ShapeLayer mask, bool async = false)
        {
            var matrix = Matrix4x4.TRS(position, rotation, Vector3.one);

            var pos1 = !(intersections.Count > 0 && intersection1.lineObjects.Count > 1);
            if (m_snappedIntersection1 != null)
                pos1 = false;
            var pos2 = !(intersections.Count > 1 && intersection2.lineObjects.Count > 1);
            if (m_snappedIntersection2 != null)
                pos2 = false;

            return data.GetShape(data.indexOfBiggestLayer, pos1, pos2, matrix);
        }

        public virtual IEnumerator<Shape> GetShapesEnumerator(ShapeLayer mask, bool async = false)
        {
            yield return GetShape(mask, async);
        }

        public Shape[] GetShapes(ShapeLayer mask, bool async = false)
        {
            return new[] { GetShape(mask, async) };
        }

        public bool IsShapeObjectFor(GameObject gameObject)
        {
            return false;
        }

        public ShapeLayer ObstacleForLayer(GameObjectInfo.PlacementDestination objectInfoPlacementDestination)
        {
            return GetShapeLayer();
        }

        #region CrossroadLogic

        /// <summary>
        /// Auxiliary lines are always ignored. For an auxiliary intersection, the second value is
        /// true only when it lies within 0.1 of this line's target line.
        /// </summary>
        public IgnoreResult NeedIgnore(ISnappedObject snappedObject)
        {
            if (snappedObject.snappingTypeId == AuxiliaryLine.kSnappingTypeId)
                return IgnoreResult.True;
            else
            if (snappedObject.snappingTypeId == AuxiliaryIntersection.kSnappingTypeId)
            {
                var pos = (snappedObject as AuxiliaryIntersection).position;

                bool shouldSnapp = Vector3.Distance(this.data.targetLine.GetClosestPointToPoint(pos), pos) < 0.1f;

                return new IgnoreResult(true, shouldSnapp);
            }

            return IgnoreResult.False;
        }

        /// <summary>
        /// Delegates to the content provider, using this line's angle as the reference and its max
        /// size as the object size.
        /// </summary>
        public bool AngleSnapping(Vector3 startPosition, Vector3 position, out Vector3 newPosition)
        {
            return this.manager.contentProvider.SnapToAngle(data.angle, startPosition, position, out newPosition, this.objectSize);
        }

        #endregion

        public void DrawSnappingGizmo()
        {
        }

        public void Snapped(SnappingInfo snappingInfo)
        {
        }

        #endregion
    }
}
