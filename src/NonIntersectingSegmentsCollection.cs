/*
 * Keeps a list of 2D segments and splits them where new segments cross existing ones.
 * AddNewSegment walks the stored segments and, at each intersection, breaks both the stored and
 * the new segment. Any non-null pieces are added recursively, and then the new segment is
 * appended. DrawSegments renders the list for debugging.
 */
using System.Collections.Generic;
using UnityEngine;
using Geometry;

public class NonIntersectingSegmentsCollection<T> where T : ISegment<Vector2>
{
    List<T> m_segments;
    public List<T> segments { get => m_segments; }
    public NonIntersectingSegmentsCollection(List<T> nonIntersectingSegments)
    {
        // Copies the input list, so later changes to the caller's list do not affect the
        // collection.
        m_segments = new List<T>(nonIntersectingSegments);
    }

    public void AddNewSegment(T newSegment)
    {
        PlaceSegment(newSegment);
        m_segments.Add(newSegment);
    }

    void PlaceSegment(T newSegment)
    {
        Vector2 intersection;

        for(int i = 0; i < m_segments.Count; i++)
        {
            var x = m_segments[i];

            if(Utils.GetLineSegmentsIntersection(x.start, x.end, newSegment.start, newSegment.end, out intersection))
            {
                // BreakInPoint results are cast to T, and each piece is added only when it is not
                // null.
                var x1 = (T)x.BreakInPoint(intersection);
                var x2 = (T)newSegment.BreakInPoint(intersection);

                if(x1 != null)
                {
                    AddNewSegment(x1);
                }

                if(x2 != null)
                {
                    AddNewSegment(x2);
                }
            }
        }
    }

    public void DrawSegments()
    {
        // Starts at height 20 and raises each segment one unit above the previous so overlapping
        // ones stay apart. Lines last 4 seconds with depth testing off.
        float y = 20f;
        for (int i = 0; i < m_segments.Count; i++)
        {
            Debug.DrawLine(m_segments[i].start.v3Fromv2(y), m_segments[i].end.v3Fromv2(y), Color.blue, 4f, false);
            y += 1;
        }
    }
}
