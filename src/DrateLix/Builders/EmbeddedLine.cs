/*
 * Abstract scene component for a line placed between two serialized transforms, which are exposed
 * read-only as lineStart and lineEnd. Subclasses supply the entity storage behind the entity
 * property, shapes per layer mask, nearest-point and intersection queries, size and indexed line
 * lookup, and separate setup for new and loaded objects. The boolean fields are per-instance flags
 * for snapping at either end, 90-degree snapping, splitting, removal with the parent, internal use
 * and main-layer-only drawing. The line show, hide, build, remove and save-preparation hooks do
 * nothing unless a subclass overrides them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Geometry;

namespace DrateLix.Builders
{
	public abstract class EmbeddedLine : GameComponent, IShapedObject
	{
		[Serializable]
		public class BaseEmbeddedLineEntity : GlobalEntity { }

		[SerializeField] protected Transform p0;
		[SerializeField] protected Transform p1;

		/// <summary>
		/// Reads and writes go through the abstract GetEntity and SetEntity, so each subclass
		/// decides how its concrete entity type is stored.
		/// </summary>
		public EmbeddedLine.BaseEmbeddedLineEntity entity
		{
			get => GetEntity();
			set => SetEntity(value);
		}

		public TypeId typeId;
		public bool ignoreSnapping;
		public bool snapping90DegreesRestriction;
		public bool canBeSplitted;
		public bool removeOnParentDestroy;
		public bool internalObject;
        public bool ignoreSnappingForStart;
        public bool ignoreSnappingForEnd;
		public bool drawOnlyMainLayer;

		public Transform lineStart => p0;
		public Transform lineEnd => p1;
		public abstract bool GetNearestPointOnLine(Vector3 point, out Vector3 nearestPoint);
		public abstract void InitStencil();
		public abstract BaseEmbeddedLineEntity GetEntity();
		public abstract void SetEntity(BaseEmbeddedLineEntity entity);

		public virtual void HideLines() { }
		public virtual void ShowLines() { }
		public virtual void RemoveLines() { }
		public virtual void BuildLines() { }
		public virtual void PrepareToSave() { }
		/// <summary>
		/// Shapes can be requested as one shape, an array or an enumerator, each filtered by a
		/// layer mask and with an optional async flag.
		/// </summary>
		public abstract Shape GetShape(ShapeLayer mask, bool async = false);
		public abstract Shape[] GetShapes(ShapeLayer mask, bool async = false);
		public abstract IEnumerator<Shape> GetShapesEnumerator(ShapeLayer mask, bool async = false);
		public abstract bool IsShapeObjectFor(GameObject gameObject);
		public abstract ShapeLayer ObstacleForLayer(GameObjectInfo.PlacementDestination objectInfoPlacementDestination);

		public abstract float GetSize();

		public abstract bool GetClosestIntersectionPosition(Vector3 closestPoint, out Vector3 closestPosition, out float closestDistance, bool ignoreBorders);

		public abstract T GetLineByIndex<T>(int index) where T : LineObject;

		public abstract void SetupAsNew();
		public abstract void SetupFromLoad();
	}
}
