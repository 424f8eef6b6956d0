/*
 * Serializable 2D line segment for the construction builder, with value semantics: each mutating
 * method changes the copy it is called on, while snapped and inverted return new edges. Angles are
 * in degrees from Atan2, and length edits keep one end fixed while moving the other along the edge
 * direction.
 */
using UnityEngine;
using DrateLix.Structures;
using System;
using Geometry;

namespace Classes.Game.Builders.ConstructionBuilder.Additional
{
    [Serializable]
    public struct Edge
    {
        public delegate float SnapScalar(float scalar, float step);

        public SerializableVector2 start;
        public SerializableVector2 end;
        /// <summary>
        /// The constructor sets this to true, so only a default-initialized Edge starts out false.
        /// </summary>
        public bool isValid;

        public Edge(Vector2 start, Vector2 end)
        {
            this.start = start;
            this.end = end;
            this.isValid = true;
        }

        public static float GetAngle(Vector2 startPoint, Vector2 endPoint)
        {
            var d = endPoint - startPoint;
            // The result lies in -180..180; for example, (0,0) to (0,1) gives 90.
            return Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg;
        }

        public float GetAngle()
        {
            return GetAngle(start, end);
        }

        public float GetLength()
        {
            return (end - start).magnitude;
        }

        public void RotateBy(float angle)
        {
            SetAngle(GetAngle() + angle);
        }

        /// <summary>
        /// Keeps start and length and puts end on the new heading; for example, (0,0)-(3,4) set to
        /// 90 becomes (0,0)-(0,5).
        /// </summary>
        public void SetAngle(float newAngle)
        {
            var a = GetLength();
            var ar = Mathf.Deg2Rad * newAngle;
            end.Set(start.x + a * Mathf.Cos(ar), start.y + a * Mathf.Sin(ar));
        }

        public void Set(Vector2 start, Vector2 end)
        {
            this.start = start;
            this.end = end;
        }

        /// <summary>
        /// Returns a new edge from start, turned by angle relative to this edge and scaled to
        /// length times cos(angle), which is this edge projected onto that heading; length 10 at 60
        /// gives an edge of length 5, and at 90 an edge of almost zero length.
        /// </summary>
        public Edge NormalWithAngle(float angle)
        {
            var a = GetLength();
            var ar = Mathf.Deg2Rad * angle;
            float hyp = a * Mathf.Cos(ar);

            var newStartAngle = (this.GetAngle() * Mathf.Deg2Rad) + ar;

            var e = new Edge(start, end);
            e.end.Set(e.start.x + hyp * Mathf.Cos(newStartAngle), e.start.y + hyp * Mathf.Sin(newStartAngle));

            return e;
        }

        public bool EqualTo(Edge o)
        {
            // Direction matters here; EqualToEdge also accepts the reversed edge.
            return start == o.start && end == o.end;
        }

        public bool GetClosestPoint(Vector3 point, out Vector3 closestPoint)
        {
            bool is_on_edge = Utils.GetClosestPointOnLineSegment(start, end, Utils.v2Fromv3(point), out Vector2 p);
            closestPoint = Utils.v3Fromv2(p, 0f);
            return is_on_edge;
        }

        public float sqrLength { get { return (start - end).sqrMagnitude; } }
        public float length { get { return (start - end).magnitude; } }

        /// <summary>
        /// Keeps end and moves start toward it so the edge gets shorter by the given length; for
        /// example, length 10 shortened by 3 leaves 7 and returns 7.
        /// </summary>
        public float shortenFromStart(float length)
        {
            float ret = this.length - length;

            Vector2 change_vector = start - end;
            // A zero-length edge normalizes to the zero vector, so start collapses onto end.
            change_vector.Normalize();

            change_vector *= ret;

            start = end + change_vector;

            return ret;
        }

        public float shortenFromEnd(float length)
        {
            float ret = this.length - length;

            return setLength(ret);
        }

        public float setLength(float newLength)
        {
            Vector2 change_vector = end - start;
            change_vector.Normalize();

            change_vector *= newLength;

            end = start + change_vector;

            return newLength;
        }

        public Vector2 center { get { return Vector2.Lerp(start, end, 0.5f); } }

        public Edge inverted { get { return new Edge(end, start); } }
        public bool isDiagonal { get { return (start.x != end.x) && (start.y != end.y); } }

        /// <summary>
        /// Both snappers are required; if either is null, no coordinate changes.
        /// </summary>
        public void snapEdge(SnapScalar snapperX, SnapScalar snapperY, float step)
        {
            if (snapperX == null || snapperY == null)
                return;

            start.x = snapperX(start.x, step);
            start.y = snapperY(start.y, step);
            end.x = snapperX(end.x, step);
            end.y = snapperY(end.y, step);
        }

        public Edge snapped(SnapScalar snapperX, SnapScalar snapperY, float step)
        {
            var ret = this;
            ret.snapEdge(snapperX, snapperY, step);
            return ret;
        }

        public override string ToString()
        {
            return "{" + start.x.ToString() + ", " + start.y.ToString() + "}-{" + end.x.ToString() + ", {" + end.y.ToString() + "}";
        }

        public bool EqualToEdge(Edge? c)
        {
            if (c == null)
            {
                return false;
            }

            return start == c.Value.start && end == c.Value.end
                || end == c.Value.start && start == c.Value.end;
        }

        public Vector2 direction { get { return end - start; } }
        public Vector2 directionNormalized { get { return direction.normalized; } }
    }
}
