/*
 * Contract for builders of line objects placed between two points. The non-generic base covers
 * placement checks, snapping against registered snapped objects, highlighting, removal near a
 * point, collision checks and notification hooks. The generic extension binds concrete provider,
 * content, line object and entity types, and adds creation, lookup, split, union, type change and
 * intersection updates. The delegates at the end fix the signatures those notifications use.
 */
using System;
using System.Collections.Generic;
using DrateLix.Structures;
using UnityEngine;

namespace DrateLix.Builders
{
    public interface ILineBuilder
    {
        LineContentProvider contentProvider { get; }
        
        GameObject          gameObject      { get; }

        /// <summary>
        /// These notification hooks are settable delegate properties rather than events, so
        /// assigning with = replaces any handlers already attached; use += to add one.
        /// </summary>
        LineIntersectionRemoved LineIntersectionRemovedEvent { get; set; }

        LineObjectSplited LineObjectSplitedEvent { get; set; }

        LineObjectsMerged LineObjectsMergedEvent { get; set; }

        LineObjectRemoved LineObjectRemovedEvent { get; set; }

        LineObjectAdded LineObjectAddedEvent { get; set; }

        LineUpdated LineUpdatedEvent { get; set; }

        Action EarlyUpdate { get; set; }

        Action LateUpdate { get; set; }

        ErrorResult CanStart(LineData data, SnappingInfo startSnapping);

        ErrorResult CanBePlaced(TypeId typeId, SerializableVector3 start, SerializableVector3 end);

        /// <summary>
        /// This overload can take the start point's snapping and a secondIteration flag, while the
        /// next one takes a TypeId and a snappedToAngle flag instead.
        /// </summary>
        SnappingInfo SnapToNearest(Data data, Vector3 position, List<ISnappedObject> ignoreObjects = null, SnappingInfo startSnappingInfo = null,
            bool secondIteration = false);

        SnappingInfo SnapToNearest(TypeId typeId, Data data, Vector3 position, List<ISnappedObject> ignoreObjects = null,
            bool snappedToAngle = false);

        void Register(ISnappedObject snappedObject);

        void Unregister(ISnappedObject snappedObject);

        void Clear();

        bool HighlightObjectsUnderPoint(Vector3 point);

        bool RemoveRoadNearPoint(SerializableVector3 point);

        void RemoveHighlighting();

        void ShowAdditionalLayers(bool show);

        bool CheckIntersectionsCollision(LineIntersection lineIntersection);
        
        bool CheckIntersectionsCollision(LineObject lineObject);
    }

    public interface ILineBuilder<TLineContentProvider, TLineObjectContent, TLineObject, TLineEntity> 
        : ILineBuilder
        where TLineContentProvider : LineContentProvider<TLineObjectContent> 
        where TLineObjectContent : LineObjectContent
        where TLineObject : LineObject
        where TLineEntity : LineObject.LineObjectEntity
    {
        /// <summary>
        /// Redeclares contentProvider with the concrete provider type, hiding the base property of
        /// the same name.
        /// </summary>
        TLineContentProvider contentProvider { get; }

        List<TLineEntity> GetEntities();

        TLineEntity CreateEntity(TypeId typeId, Vector3 p0, Vector3 p1, bool embeded = false);

        /// <summary>
        /// Create and Build each come in a point-pair form and an entity form; Create takes Vector3
        /// points, while Build takes SerializableVector3 points.
        /// </summary>
        TLineObject Create(TypeId typeId, Vector3 p0, Vector3 p1, bool embedded = false);

        TLineObject Create(TLineEntity entity);

        TLineObject Build(TypeId typeId, SerializableVector3 start, SerializableVector3 end, bool embedded = false);

        TLineObject Build(TLineEntity lineEntity);

        TLineObject Get(ulong id);

        void Split(TLineObject lineObject, Vector3 position);

        /// <summary>
        /// Takes two line objects together with a LineIntersection and returns a single merged line
        /// object.
        /// </summary>
        TLineObject Union(TLineObject firstLineObject, TLineObject secondLineObject, LineIntersection roadIntersection);

        void ChangeType(TLineObject lineObject, TypeId newType);

        void RemoveLine(TLineObject lineObject);

        void RemoveLine(TLineObject lineObject, Vector3 from, Vector3 to);

        void PrepareToSave();

        void UpdateIntersection(TLineObject lineObject, LineData lineData, SnappingInfo snappingInfo1, SnappingInfo snappingInfo2);

        void ResetIntersection(TLineObject lineObject, LineData lineData, ISnappedObject snappedObject);
    }


    /// <summary>
    /// Merged passes both parts first and the new object last, while Splited passes the original
    /// first and the two parts after it; handlers must follow this order.
    /// </summary>
    public delegate void LineObjectsMerged( LineObject part1, LineObject part2, LineObject newLineObject );

    public delegate void LineObjectSplited( LineObject originalObject, LineObject newPart1, LineObject newPart2 );

    public delegate void LineIntersectionRemoved( LineIntersection lineIntersection );

    public delegate void LineObjectRemoved(LineObject removedObject);

    public delegate void LineObjectAdded(LineObject addedObject);

    public delegate void LineUpdated();
}
