/*
 * Holds a position, rotation and uCoord. LocalToWorld rotates and then offsets a point, and
 * WorldToLocal undoes those steps in reverse order.
 */
using UnityEngine;

	public struct OrientedPoint
	{
		public Vector3 position;
		public Quaternion rotation;
		public float uCoord;

		public OrientedPoint(Vector3 position, Quaternion rotation, float uCoord = 0)
		{
			this.position = position;
			this.rotation = rotation;
			this.uCoord = uCoord;
		}

		public Vector3 LocalToWorld(Vector3 point)
		{
			return position + rotation * point;
		}

		public Vector3 WorldToLocal(Vector3 point)
		{
			return Quaternion.Inverse(rotation) * (point - position);
		}

		public Vector3 LocalToWorldDirection(Vector3 dir)
		{
			return rotation * dir;
		}
	}
