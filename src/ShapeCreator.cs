/*
 * Keeps the points of a polygon, stored either in world space or in this object's local space, and
 * lets editing code read and change them. GetPoint and GetPoints convert local points to world
 * space when they are read, and GetPointInPolygonSpace converts a world position back.
 * UpdateSelectionInfo works out which point or edge lies under a position and writes that into a
 * SelectionInfo. The Draw overloads then read that same SelectionInfo to choose handle colours.
 * ConvertToLocalCoordinates switches the storage space, while InitFromScript sets the space
 * without converting anything.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using System.Linq;
using Geometry;
using UnityEngine.Serialization;
using DrateLix.Attributes;

public class ShapeCreator : MonoBehaviour, IGenericShape
{
    /// <summary>
    /// Hover and selection state written by UpdateSelectionInfo and read by Draw. An index of -1
    /// means nothing is hovered.
    /// </summary>
    public class SelectionInfo
    {
        public int pointIndex = -1;
        public bool mouseIsOverPoint;
        public bool pointIsSelected;
        public Vector3 positionAtStartOfDrag;
        public Vector3 pointAtStartOfDrag;

        public int lineIndex = -1;
        public bool lineIsSelected;
        public Vector3 edgeStartAtStartOfDrag;
        public Vector3 edgeEndAtStartOfDrag;
        public bool mouseIsOverLine;

        /// <summary>
        /// Only the indices and flags are reset. The four drag-start vectors keep their old values.
        /// </summary>
        public void Clear()
        {
            pointIndex = -1;
            mouseIsOverPoint = false;
            pointIsSelected = false;

            lineIndex = -1;
            mouseIsOverLine = false;
            lineIsSelected = false;
        }
    }

    [HideInInspector]
    public SelectionInfo m_selectionInfo;
    /// <summary>
    /// A reusable world-space copy that GetPoints refills on each call in local space.
    /// </summary>
    private List<Vector3> m_worldPoints;

    [SerializeField]
    private bool m_closed = true;

    [FormerlySerializedAsAttribute("shapePlaneHeight")]
    public float m_shapePlaneHeight;
    /// <summary>
    /// When true, points holds local coordinates of this transform, and the readers below convert
    /// them on the fly.
    /// </summary>
    [SerializeField, ShowOnly]
    private bool m_localSpace = false;

    /// <summary>
    /// These are the raw stored coordinates. The index-based accessors below read and write them
    /// without any space conversion.
    /// </summary>
    public List<Vector3> points = new List<Vector3>();

    public bool closed { get { return m_closed; } }

    public bool renderObject
    {
        get; set;
    }

    public SelectionInfo selectionInfo
    {
        get
        {
            return m_selectionInfo;
        }
        set
        {
            m_selectionInfo = value;
        }
    }

    public UnityEngine.Object GetContainingUnityObject()
    {
        return this;
    }

    public int GetPointsCount()
    {
        return points.Count;
    }

    /// <summary>
    /// Returns the stored value as is, so in local space it differs from GetPoint.
    /// </summary>
    public Vector3 GetPointPosition(int pointIndex)
    {
        return points[pointIndex];
    }

    public void SetPointPosition(int pointIndex, Vector3 newPointPosition)
    {
        points[pointIndex] = newPointPosition;
    }

    public void RemovePointAt(int pointIndex)
    {
        points.RemoveAt(pointIndex);
    }

    public void InsertPoint(int atIndex, Vector3 pointPosition)
    {
        points.Insert(atIndex, pointPosition);
    }

    /// <summary>
    /// Always draws the closing edge from the last point back to the first, whatever closed is. The
    /// hovered edge is solid red and every other edge is dotted, with the closing one green. A
    /// hovered point is black if selected and red if not; every other point is white.
    /// </summary>
    public static void Draw(ShapeCreator shapeCreator, SelectionInfo selectionInfo, System.Action drawFinished)
    {
        Color lineCol = Color.red;
        for (int i = 0; i < shapeCreator.points.Count; i++)
        {
            Vector3 pointPos = shapeCreator.GetPoint(i);
            // With a single point, (0 + 1) % 1 = 0, so the only edge runs from that point to
            // itself.
            Vector3 nextPointPos = shapeCreator.GetPoint((i + 1) % shapeCreator.points.Count);
            if (selectionInfo != null && i == selectionInfo.lineIndex)
            {
                lineCol = Color.red;
                InGameHandles.DrawLine(pointPos, nextPointPos, lineCol);
            }
            else
            {
                lineCol = (i == shapeCreator.points.Count - 1) ? Color.green : Color.black;
                InGameHandles.DrawDottedLine(pointPos, nextPointPos, 4, lineCol);
            }

            if (selectionInfo != null && i == selectionInfo.pointIndex)
            {
                lineCol = (selectionInfo.pointIsSelected) ? Color.black : Color.red;
            }
            else
            {
                lineCol = Color.white;
            }

            InGameHandles.DrawSolidDisk(pointPos, Vector3.up, GetHandleSize(pointPos), lineCol);
        }

        drawFinished?.Invoke();
    }

    /// <summary>
    /// Reads raw positions through the interface and leaves out the closing edge when the shape is
    /// open.
    /// </summary>
    public static void Draw(IGenericShape shapeCreator, SelectionInfo selectionInfo, System.Action drawFinished)
    {
        Color lineCol = Color.red;
        for (int i = 0; i < shapeCreator.GetPointsCount(); i++)
        {
            int nextPointIndex = (i + 1) % shapeCreator.GetPointsCount();
            Vector3 pointPos = shapeCreator.GetPointPosition(i);
            Vector3 nextPointPos = shapeCreator.GetPointPosition(nextPointIndex);
            // nextPointIndex is smaller than i only for the last point, where it wraps to 0. For
            // example, with 4 points, i = 3 gives next 0, so that edge is skipped unless closed is
            // true.
            if (shapeCreator.closed || nextPointIndex > i)
            {
                if (selectionInfo != null && i == selectionInfo.lineIndex)
                {
                    lineCol = Color.red;
                    InGameHandles.DrawLine(pointPos, nextPointPos, lineCol);
                }
                else
                {
                    lineCol = (i == shapeCreator.GetPointsCount() - 1) ? Color.green : Color.black;
                    InGameHandles.DrawDottedLine(pointPos, nextPointPos, 4, lineCol);
                }
            }

            

            if (selectionInfo != null && i == selectionInfo.pointIndex)
            {
                lineCol = (selectionInfo.pointIsSelected) ? Color.black : Color.red;
            }
            else
            {
                // Green marks the first point of the shape.
                lineCol = (i == 0) ? Color.green : Color.white;
            }

            InGameHandles.DrawSolidDisk(pointPos, Vector3.up, GetHandleSize(pointPos), lineCol);
        }

        drawFinished?.Invoke();
    }

    /// <summary>
    /// This value is the radius of the drawn disks and also the hit radius used in
    /// UpdateSelectionInfo.
    /// </summary>
    public static float GetHandleSize(Vector3 point)
    {
        return InGameHandles.GetHandleSize(point) * 0.05f;
    }

    public float shapePlaneHeight { get { return m_shapePlaneHeight; } }

    /// <summary>
    /// Keeps the given list itself rather than a copy, and its points must already be in the space
    /// that localSpace names.
    /// </summary>
    public void InitFromScript(bool localSpace, List<Vector3> points)
    {
        m_localSpace = localSpace;
        this.points = points;
    }

    public IList<Vector3> GetPoints()
    {
        // In world space the stored list itself is returned, so changes made through it change
        // points.
        if (!m_localSpace) return points;
        if(m_worldPoints != null)
        {
            // The world-space copy is built on the first call and refilled from the current points after that.
            m_worldPoints.Clear();
            // A list returned by an earlier call is overwritten here.
            m_worldPoints.AddRange(points);
        }
        else
        {
            m_worldPoints = new List<Vector3>(points);
        }
        //Convert to world space if in local space.
        for (int i = 0; i < m_worldPoints.Count; ++i)
        {
            m_worldPoints[i] = this.transform.TransformPoint(m_worldPoints[i]);
        }
        return m_worldPoints;
    }

    public Vector3 GetPoint(int pointIndex)
    {
        if (!m_localSpace) return points[pointIndex];
        else
        {
            return this.transform.TransformPoint(points[pointIndex]);
        }
    }

    public Vector3 GetPointInPolygonSpace(Vector3 worldPoint)
    {
        if (!m_localSpace) return worldPoint;
        else
        {
            return this.transform.InverseTransformPoint(worldPoint);
        }
    }

    /// <summary>
    /// Assumes points are currently in world space, since every point is transformed whatever the
    /// flag already was.
    /// </summary>
    public void ConvertToLocalCoordinates()
    {
        m_localSpace = true;
        for (int i = 0; i < points.Count; ++i)
        {
            points[i] = this.transform.InverseTransformPoint(points[i]);
        }
    }

    public void MoveEdge(int edgeIndex, float distance)
    {
        // Each point is handed over as a 2D point made from its x and z, and results are rebuilt
        // with y set to 0.
        Utils.MovePolygonEdge(points, edgeIndex, distance, (Vector3 v3) => { return new Vector2(v3.x, v3.z); }, (float x, float y ) => { return new Vector3(x, 0f, y); } );
    }


    public void SetEditingTargetOverride(IGenericShape targetEditingOverride)
    {
        //Not implemented
    }

    /// <summary>
    /// shapeSpacePosition must be in the same space as points. Returns true when the hovered point
    /// index or edge index changed.
    /// </summary>
    public static bool UpdateSelectionInfo(Vector3 shapeSpacePosition, List<Vector3> points, ref SelectionInfo selectionInfo)
    {
		bool hasChanged = false;

		//Check if mouse is over any point
		int mouseOverPointIndex = -1;
        for (int i = 0; i < points.Count; i++)
        {
			float handleSize = GetHandleSize(points[i]);
			if ((shapeSpacePosition - points[i]).magnitude < handleSize)
            {
                // The lowest-indexed point within range wins, even if a later point is nearer.
                mouseOverPointIndex = i;
                break;
            }
        }

		//Update info about newly mouse-overed point
		if (mouseOverPointIndex != selectionInfo.pointIndex)
        {
			selectionInfo.pointIndex = mouseOverPointIndex;
			selectionInfo.mouseIsOverPoint = mouseOverPointIndex != -1;
			hasChanged = true;
        }

		//Check for line only if not over point
        if(selectionInfo.mouseIsOverPoint)
        {
			// No change flag is needed here: either pointIndex just changed, or the line state was
			// already cleared on an earlier call.
			selectionInfo.mouseIsOverLine = false;
			selectionInfo.lineIndex = -1;
		}
        else
        {
			//Check if mouse is over any line
			int mouseOverLineIndex = -1;
			// The edge threshold is the handle size measured at the probe position.
			float closestLineDst = GetHandleSize(shapeSpacePosition);
			// Only an edge within the handle size counts, as for points; the nearest of those is
			// hovered. With none, or with no points, the index stays -1.
			for (int i = 0; i < points.Count; i++)
			{
				Vector3 lineStart = points[i];
				// The wrap to index 0 means the closing edge is tested even for open shapes.
				Vector3 lineEnd = points[(i + 1) % points.Count];
				float dstFromMouseToLine = DistancePointToLineSegment(Utils.v2Fromv3(shapeSpacePosition), Utils.v2Fromv3(lineStart), Utils.v2Fromv3(lineEnd));
				if (dstFromMouseToLine < closestLineDst)
				{
					closestLineDst = dstFromMouseToLine;
					mouseOverLineIndex = i;
				}
			}

			//Update info about newly mouse-overed line
			if (selectionInfo.lineIndex != mouseOverLineIndex)
            {
				selectionInfo.lineIndex = mouseOverLineIndex;
				selectionInfo.mouseIsOverLine = mouseOverLineIndex != -1;
				hasChanged = true;
			}
        }

        return hasChanged;
	}
	
	/// <summary>
	/// Projects p onto the line through a and b and limits the result to the segment. For example,
	/// with a=(0,0) and b=(2,0): p=(1,1) gives t=0.5, projection (1,0) and distance 1. p=(3,1)
	/// gives t=1.5, so the distance to b is 1.
	/// </summary>
	public static float DistancePointToLineSegment(Vector2 p, Vector2 a, Vector2 b)
	{
		float l2 = (b - a).sqrMagnitude;
		// When a and b coincide, the segment is a single point, which also avoids dividing by
		// zero.
		if (l2 == 0.0) return (p - a).magnitude;

		float t = Vector2.Dot(p - a, b - a) / l2;

		if (t < 0.0)
			return (p - a).magnitude;
		else if (t > 1.0)
			return (p - b).magnitude;

		Vector2 projection = a + t * (b - a);
		return (p - projection).magnitude;
	}
}
