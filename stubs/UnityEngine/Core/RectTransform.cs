// Stand-in for UnityEngine.RectTransform and RectTransformUtility (engine core). Real here: the
// anchor layout math (anchors, pivot, anchoredPosition, sizeDelta, offsets, rect, world corners)
// relative to the parent's rect. RectTransformUtility maps a screen point as for a Screen Space
// Overlay canvas (the callers' null camera), whose world space is screen pixels: a ray along +z
// through the point meets the rect's plane, taken into the rect's local space.
namespace UnityEngine
{
    /// <summary>
    /// Only anchors, pivot, sizeDelta, anchoredPosition and z are stored. Local position and rect
    /// are derived from them and the parent's rect on each read, and a parent that is not a
    /// RectTransform counts as a zero rect.
    /// </summary>
    public sealed class RectTransform : Transform
    {
        public enum Axis
        {
            Horizontal = 0,
            Vertical = 1
        }

        public enum Edge
        {
            Left = 0,
            Right = 1,
            Top = 2,
            Bottom = 3
        }

        Vector2 m_anchoredPosition;
        float m_z;
        Vector2 m_anchorMin = new Vector2(0.5f, 0.5f);
        Vector2 m_anchorMax = new Vector2(0.5f, 0.5f);
        Vector2 m_sizeDelta = new Vector2(100f, 100f);
        Vector2 m_pivot = new Vector2(0.5f, 0.5f);

        RectTransform()
        {
        }

        Rect parentRect => m_parent is RectTransform p ? p.rect : default;

        Vector2 AnchorReference()
        {
            var r = parentRect;
            return new Vector2(r.xMin + r.width * Mathf.Lerp(m_anchorMin.x, m_anchorMax.x, m_pivot.x),
                r.yMin + r.height * Mathf.Lerp(m_anchorMin.y, m_anchorMax.y, m_pivot.y));
        }

        internal override Vector3 GetLocalPosition()
        {
            var a = AnchorReference();
            return new Vector3(a.x + m_anchoredPosition.x, a.y + m_anchoredPosition.y, m_z);
        }

        internal override void SetLocalPosition(Vector3 value)
        {
            var a = AnchorReference();
            m_anchoredPosition = new Vector2(value.x - a.x, value.y - a.y);
            m_z = value.z;
        }

        internal override void CopyFrom(Transform source)
        {
            base.CopyFrom(source);
            if (!(source is RectTransform s)) return;
            m_anchoredPosition = s.m_anchoredPosition;
            m_z = s.m_z;
            m_anchorMin = s.m_anchorMin;
            m_anchorMax = s.m_anchorMax;
            m_sizeDelta = s.m_sizeDelta;
            m_pivot = s.m_pivot;
        }

        public Vector2 anchoredPosition { get { return m_anchoredPosition; } set { m_anchoredPosition = value; } }
        public Vector2 anchorMin { get { return m_anchorMin; } set { m_anchorMin = value; } }
        public Vector2 anchorMax { get { return m_anchorMax; } set { m_anchorMax = value; } }
        public Vector2 sizeDelta { get { return m_sizeDelta; } set { m_sizeDelta = value; } }
        public Vector2 pivot { get { return m_pivot; } set { m_pivot = value; } }

        public Rect rect
        {
            get
            {
                var p = parentRect;
                float w = p.width * (m_anchorMax.x - m_anchorMin.x) + m_sizeDelta.x;
                float h = p.height * (m_anchorMax.y - m_anchorMin.y) + m_sizeDelta.y;
                return new Rect(-m_pivot.x * w, -m_pivot.y * h, w, h);
            }
        }

        public Vector2 offsetMin
        {
            get { return new Vector2(m_anchoredPosition.x - m_sizeDelta.x * m_pivot.x, m_anchoredPosition.y - m_sizeDelta.y * m_pivot.y); }
            set
            {
                var d = value - offsetMin;
                m_sizeDelta -= d;
                m_anchoredPosition += new Vector2(d.x * (1 - m_pivot.x), d.y * (1 - m_pivot.y));
            }
        }

        public Vector2 offsetMax
        {
            get { return new Vector2(m_anchoredPosition.x + m_sizeDelta.x * (1 - m_pivot.x), m_anchoredPosition.y + m_sizeDelta.y * (1 - m_pivot.y)); }
            set
            {
                var d = value - offsetMax;
                m_sizeDelta += d;
                m_anchoredPosition += new Vector2(d.x * m_pivot.x, d.y * m_pivot.y);
            }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            var p = parentRect;
            if (axis == Axis.Horizontal) m_sizeDelta.x = size - p.width * (m_anchorMax.x - m_anchorMin.x);
            else m_sizeDelta.y = size - p.height * (m_anchorMax.y - m_anchorMin.y);
        }

        public void SetInsetAndSizeFromParentEdge(Edge edge, float inset, float size)
        {
            bool end = edge == Edge.Top || edge == Edge.Right;
            float anchor = end ? 1f : 0f;
            if (edge == Edge.Left || edge == Edge.Right)
            {
                m_anchorMin.x = m_anchorMax.x = anchor;
                m_sizeDelta.x = size;
                m_anchoredPosition.x = end ? -inset - size * (1 - m_pivot.x) : inset + size * m_pivot.x;
            }
            else
            {
                m_anchorMin.y = m_anchorMax.y = anchor;
                m_sizeDelta.y = size;
                m_anchoredPosition.y = end ? -inset - size * (1 - m_pivot.y) : inset + size * m_pivot.y;
            }
        }

        /// <summary>
        /// The array is not checked here, so null or fewer than four slots throws. Unity logs an
        /// error and leaves the array unchanged.
        /// </summary>
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            var r = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0));
            fourCornersArray[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0));
            fourCornersArray[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0));
            fourCornersArray[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0));
        }

        /// <summary>
        /// This does nothing here, where Unity forces a recalculation. Nothing is cached, since
        /// rect and position are recomputed from the stored fields on every read.
        /// </summary>
        public void ForceUpdateRectTransforms()
        {
        }
    }

    public static class RectTransformUtility
    {
        /// <summary>
        /// cam is never read, so every point is mapped as for a Screen Space Overlay canvas. Unity
        /// projects the point through a given camera.
        /// </summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            var ray = new Ray(new Vector3(screenPoint.x, screenPoint.y, -100f), Vector3.forward);
            if (!new Plane(rect.rotation * Vector3.back, rect.position).Raycast(ray, out float distance))
            {
                return false;
            }
            localPoint = rect.InverseTransformPoint(ray.GetPoint(distance));
            return true;
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint)
        {
            return ScreenPointToLocalPointInRectangle(rect, screenPoint, null, out var local) && rect.rect.Contains(local);
        }
    }
}
