/*
 * Lets the user edit a shape's outline by dragging points and edges, inserting points with
 * Shift-click and deleting them with Shift-click over a point. CheckInput decides each frame
 * whether a drag may start or should finish. Start records what is grabbed and where it was,
 * Update moves it while the drag lasts, and Finish or Cancel ends it. UpdateCursor refreshes hover
 * state between drags, and that hover state is what Start and CheckInput act on. Hover and drag
 * data live in one selection object that is also handed to the attached shape.
 */
using UnityEngine;
using Classes.Core.Input.Binding;

public class ShapeEditingTool : Tool
{
    private ShapeCreator.SelectionInfo  m_selectionInfo;
    protected GameObject                m_wallCursor;

    public  IUndoManager                undoManager;

    private IGenericShape               m_shapeCreator;

    public  ShapeCreator.SelectionInfo  selectionInfo { get { return m_selectionInfo; }}

    public          bool                needsRepaint { get; set; }

    public          IGenericShape       shapeCreator 
    { 
        get { return m_shapeCreator; }
        // Detaches the previous shape by clearing its selection and hiding it, then gives the new
        // shape this tool's selection info and makes it render.
        set 
        {
            if (m_shapeCreator != null)
            {
                m_shapeCreator.selectionInfo = null;
                m_shapeCreator.renderObject = false;
            }
            m_shapeCreator = value;

            if (m_shapeCreator != null)
            {
                m_shapeCreator.selectionInfo = m_selectionInfo;
                m_shapeCreator.renderObject = true;
            }
        }
    }
    public          Object              targetUnityObject { get; set; }

    public ShapeEditingTool(GameObject wallPrefab)
    {
        // The selection info is built once here; Activate clears it rather than replacing it.
        m_selectionInfo     = new ShapeCreator.SelectionInfo();
    }

    public override void Activate(IInputManager manager)
    {
        base.Activate(manager);
        // Drops hover or drag data left over from the tool's last use.
        m_selectionInfo.Clear();
    }

    public override void Deactivate()
    {
        base.Deactivate();
    }

    void InitCursor()
    {
        if (m_wallCursor != null)
            return;

        // Lifts the cursor by half its height so its base sits at its position, then makes its x
        // scale equal to its z scale.
        m_wallCursor.transform.Translate(new Vector3(0, m_wallCursor.transform.localScale.y / 2, 0));
        var scale = m_wallCursor.transform.localScale;
        scale.y = m_wallCursor.transform.localScale.y;
        scale.x = scale.z;
        m_wallCursor.transform.localScale = scale;
        var wallCursorMaterial = m_wallCursor.GetComponent<PrimitiveColor>();
        if (wallCursorMaterial == null)
            wallCursorMaterial = m_wallCursor.AddComponent<PrimitiveColor>();
        // The cursor is red while the pointer is outside the world and green otherwise.
        wallCursorMaterial.color = worldInput.isOutsideTheWorld ? Color.red : Color.green;
        m_wallCursor.layer = LayerMask.NameToLayer("Default");
        m_wallCursor.SetActive(false);
    }

    void HideCursor()
    {
        m_wallCursor.SetActive(false);
        // The field is nulled after destruction so no later code touches the destroyed object.
        Object.DestroyImmediate(m_wallCursor);
        m_wallCursor = null;
    }

    public override InputPhase CheckInput()
    {
        // A right press ends a started action. A left press starts one, or with Shift over a point
        // deletes that point, and a left release ends it.
        if (m_inputManager.GetMouseButtonDown(1) && started)
            return InputPhase.ShouldFinish;

        if (m_inputManager.GetMouseButtonDown(0) && !started)
        {
            if (m_inputManager.GetKey(KeyActions.Shift) && m_selectionInfo.mouseIsOverPoint)
            {
                // Returning NoInput here means no drag starts, so Start never runs for a deleting
                // click.
                HandleShiftLeftMouseDown(GetMouseWorldPosition(worldInput));
                return InputPhase.NoInput;
            }
            return InputPhase.CanStart;
        }

        if (m_inputManager.GetMouseButtonUp(0) && started)
            return InputPhase.ShouldFinish;

        return InputPhase.NoInput;
    }

    /// <summary>
    /// Points and edges follow the pointer's plane position exactly, with no grid snapping.
    /// </summary>
    public override bool useGridSnapping { get { return false;} }

    private void HandleShiftLeftMouseDown(Vector3 mousePosition)
    {
        if (m_selectionInfo.mouseIsOverPoint)
            DeletePointUnderMouse();
    }

    public override void Start(IInputManager manager)
    {
        base.Start(manager);

        Vector3 mousePosition = GetMouseWorldPosition(worldInput);

        // Only the left Shift key is read here, through its key code rather than the key action
        // CheckInput uses.
        bool shiftPressed = manager.GetKey(KeyCode.LeftShift);

        if (!m_selectionInfo.mouseIsOverPoint)
        {
            if (!shiftPressed)
            {
                // A click on empty space without Shift selects nothing, and returns before the
                // drag origin is recorded.
                if (!m_selectionInfo.mouseIsOverLine)
                    return;
                m_selectionInfo.lineIsSelected      = true;
                m_selectionInfo.edgeStartAtStartOfDrag = shapeCreator.GetPointPosition(m_selectionInfo.lineIndex);
                // Both endpoints of the edge are kept so Finish and Cancel can restore them; the
                // edge from the last point wraps to point 0 through the modulo.
                m_selectionInfo.edgeEndAtStartOfDrag   = shapeCreator.GetPointPosition((m_selectionInfo.lineIndex + 1) % shapeCreator.GetPointsCount());
            }
            else
            {
                // Over an edge the new point goes between its endpoints, so with lineIndex 2 it is
                // inserted at 3. Elsewhere it is appended, at index 5 for a five-point shape.
                var index = m_selectionInfo.mouseIsOverLine ? m_selectionInfo.lineIndex + 1 : shapeCreator.GetPointsCount();
                undoManager?.RecordObject(targetUnityObject, "Add point");
                shapeCreator.InsertPoint(index, mousePosition);

                m_selectionInfo.mouseIsOverLine = false;
                m_selectionInfo.lineIndex       = -1;
                // The new point becomes the hovered point, but it is not selected, so this click
                // does not drag it.
                m_selectionInfo.pointIndex      = index;
                m_selectionInfo.mouseIsOverPoint = true;
            }
        }
        else
        {
            m_selectionInfo.pointIsSelected   = true;
            m_selectionInfo.pointAtStartOfDrag = shapeCreator.GetPointPosition(m_selectionInfo.pointIndex);
        }
        // Update measures edge movement from this position and advances it every frame.
        m_selectionInfo.positionAtStartOfDrag = mousePosition;
    }

    public override void Finish()
    {
        base.Finish();
        if (m_selectionInfo.pointIsSelected)
        {
            Vector3 movedTo = shapeCreator.GetPointPosition(m_selectionInfo.pointIndex);
            // The point is put back at its start before the undo record is taken, so the record
            // holds the pre-drag shape, and the drag result is then reapplied. Undo therefore
            // returns to where the drag began rather than to some mid-drag position.
            shapeCreator.SetPointPosition(m_selectionInfo.pointIndex, m_selectionInfo.pointAtStartOfDrag);
            undoManager?.RecordObject(targetUnityObject, "Move point");
            shapeCreator.SetPointPosition(m_selectionInfo.pointIndex, movedTo);
            m_selectionInfo.Clear();
            needsRepaint = true;
        }
        else if (m_selectionInfo.lineIsSelected)
        {
            var startPointIndex = m_selectionInfo.lineIndex;
            var endPointIndex = (m_selectionInfo.lineIndex + 1) % shapeCreator.GetPointsCount();
            Vector3 movedStartPointTo = shapeCreator.GetPointPosition(startPointIndex);
            Vector3 movedEndPointTo = shapeCreator.GetPointPosition(endPointIndex);
            // The same restore, record and reapply steps as for a point, applied to both endpoints
            // of the edge.
            shapeCreator.SetPointPosition(startPointIndex, m_selectionInfo.edgeStartAtStartOfDrag);
            shapeCreator.SetPointPosition(endPointIndex, m_selectionInfo.edgeEndAtStartOfDrag);
            undoManager?.RecordObject(targetUnityObject, "Move edge");
            shapeCreator.SetPointPosition(m_selectionInfo.lineIndex, movedStartPointTo);
            shapeCreator.SetPointPosition((m_selectionInfo.lineIndex + 1) % shapeCreator.GetPointsCount(), movedEndPointTo);
            m_selectionInfo.Clear();
            needsRepaint = true;
        }
        
    }

    /// <summary>
    /// Puts a dragged point or edge back where it started. Nothing is recorded because the net
    /// change is none.
    /// </summary>
    public override void Cancel()
    {
        base.Cancel();
        if (m_selectionInfo.pointIsSelected)
        {
            shapeCreator.SetPointPosition(m_selectionInfo.pointIndex, m_selectionInfo.pointAtStartOfDrag);
            m_selectionInfo.pointIsSelected = false;
            // The point index is reset so the next hover scan reports any point under the pointer
            // afresh.
            m_selectionInfo.pointIndex = -1;
            needsRepaint = true;
        }
        else if (m_selectionInfo.lineIsSelected)
        {
            shapeCreator.SetPointPosition(m_selectionInfo.lineIndex, m_selectionInfo.edgeStartAtStartOfDrag);
            shapeCreator.SetPointPosition((m_selectionInfo.lineIndex + 1) % shapeCreator.GetPointsCount(), m_selectionInfo.edgeEndAtStartOfDrag);
            m_selectionInfo.lineIsSelected = false;
            needsRepaint = true;
        }
    }

    void DeletePointUnderMouse()
    {
        // The undo record is taken before removal so undoing brings the point back.
        undoManager?.RecordObject(targetUnityObject, "Delete point");
        shapeCreator.RemovePointAt(m_selectionInfo.pointIndex);
        m_selectionInfo.pointIsSelected = false;
        m_selectionInfo.mouseIsOverPoint = false;
        needsRepaint = true;
    }

    Vector3 GetMouseWorldPosition(InputManager.WorldInput worldInput)
    {
        Ray r = worldInput.inputRay;

        // Intersects the pointer ray with the horizontal plane at the shape's height. For example,
        // with origin y 10, direction y -0.5 and plane height 0, intercept is 20 and the returned
        // point has y 0.
        float intercept = (shapeCreator.shapePlaneHeight - r.origin.y) / r.direction.y;
        Vector3 mousePosition = r.GetPoint(intercept);
        return mousePosition;
    }

    public override void Update(bool isOverUI)
    {
        base.Update(isOverUI);
        if (m_selectionInfo.pointIsSelected)
        {
            var mousePosition = GetMouseWorldPosition(worldInput);
            // A dragged point simply follows the pointer's position on the shape plane.
            shapeCreator.SetPointPosition(m_selectionInfo.pointIndex, mousePosition);
            needsRepaint = true;
        }
        else if (m_selectionInfo.lineIsSelected)
        {
            Vector3 mousePosition = GetMouseWorldPosition(worldInput);
            var startPointPosition = shapeCreator.GetPointPosition(m_selectionInfo.lineIndex);
            // The edge runs from lineIndex to the next point, wrapping to 0, and is flattened to
            // 2D before its normal is taken.
            var normal = Geometry.Utils.NormalForVector(Geometry.Utils.v2Fromv3(shapeCreator.GetPointPosition((m_selectionInfo.lineIndex + 1) % shapeCreator.GetPointsCount()) - startPointPosition), true);
            // toMove is the pointer's movement since the previous frame, because
            // positionAtStartOfDrag is advanced at the end of this branch.
            var toMove = Geometry.Utils.v2Fromv3(mousePosition - m_selectionInfo.positionAtStartOfDrag);
            // The distance is positive when the movement points against the normal. Mathf.Sign
            // returns 1 for zero, so a movement square to the normal counts as negative.
            var sign = Mathf.Sign(Vector2.Dot(normal, toMove)) * -1;
            var affectedVertexIndex = m_selectionInfo.lineIndex + 1;
            // Wraps the index past the last point back to 0. With four points and lineIndex 3 the
            // index becomes 0.
            affectedVertexIndex = affectedVertexIndex >= shapeCreator.GetPointsCount() ? 0 : affectedVertexIndex;
            // The whole movement length is passed, not only its part along the normal. A move of
            // (0.3, 0.4) gives 0.5 or -0.5.
            shapeCreator.MoveEdge(affectedVertexIndex, sign * toMove.magnitude);
            m_selectionInfo.positionAtStartOfDrag = mousePosition;
            needsRepaint = true;
        }
    }

    public override void UpdateCursor(bool isOverUI)
    {
        base.UpdateCursor(isOverUI);
        Vector3 mousePosition = GetMouseWorldPosition(worldInput);
        // Hover is frozen while a point or edge is dragged, so pointIndex and lineIndex cannot
        // change mid-drag.
        if (!m_selectionInfo.pointIsSelected && !m_selectionInfo.lineIsSelected)
        {
            UpdateMouseOverInfo(mousePosition);                
        }
    }

    private static float DistancePointToLineSegment(Vector2 p, Vector2 a, Vector2 b)
    {
        float lineSegmentLengthSquared = (b - a).sqrMagnitude;
        
        if(lineSegmentLengthSquared == 0.0f) 
          return (p - a).magnitude;


        // Consider the line extending the segment, parameterized as a + t(b - a).
        // We find projection of point p onto the line. 
        // It falls where t = [(p-a) . (b-a)] / ||b - a||^2
        // We clamp t from [0,1] to handle points outside the segment.
        float t = Vector2.Dot(p - a, b - a) / lineSegmentLengthSquared;
        // Example: with a=(0,0), b=(2,0) and p=(3,1), t is 3/2, which is past b, so the distance
        // is |p-b| = sqrt(2).
        if (t < 0.0f)
            return (p - a).magnitude;      // Beyond the 'a' end of the segment
        else if (t > 1.0f)
            return (p - b).magnitude;      // Beyond the 'b' end of the segment
        Vector2 projection = a + t * (b - a);  // Projection falls on the segment
        return (p - projection).magnitude;
    }

    void UpdateMouseOverInfo(Vector3 mousePosition)
    {
        int pointUnderMouse = -1 ;
        float pointSize = 0;
        // The first point in index order whose handle radius contains the pointer wins, not the
        // nearest one.
        for (int i = 0 ; i < shapeCreator.GetPointsCount() ; i++)
        {
            Vector3 point = shapeCreator.GetPointPosition(i) ;
            pointSize = ShapeCreator.GetHandleSize(point);
            Vector3 offset = mousePosition - point ;

            if (offset.magnitude < pointSize)
            {
                pointUnderMouse = i ;
                break;
            }
        }
        // The state is written and a repaint requested only when the hovered index changes.
        if (pointUnderMouse != m_selectionInfo.pointIndex)
        {
            m_selectionInfo.pointIndex          = pointUnderMouse ;
            m_selectionInfo.mouseIsOverPoint    = pointUnderMouse != -1;
            needsRepaint = true;
        }

        // Point hover takes priority; an edge is never reported while the pointer is over a point.
        if (m_selectionInfo.mouseIsOverPoint)
        {
            m_selectionInfo.mouseIsOverLine = false;
            m_selectionInfo.lineIndex       = -1;
            return;
        }

        int lineUnderMouse       = -1;

        // The threshold is the handle size at the pointer, so an edge must be closer than that to
        // count.
        float closestDistance   = ShapeCreator.GetHandleSize(mousePosition);

        // The nearest edge within the handle size is chosen, as for points. Elsewhere no edge is
        // reported.
        for (int i = 0 ; i < shapeCreator.GetPointsCount() ; i++)
        {
            Vector3 startPointPosition = shapeCreator.GetPointPosition(i);
            var j = (i + 1) % shapeCreator.GetPointsCount();
            Vector3 endPointPosition = shapeCreator.GetPointPosition(j);
            // For an open shape the wrapping edge from the last point to point 0 has j < i and is
            // skipped; for a closed shape it is tested.
            if (shapeCreator.closed || i <= j)
            {
                var distance = DistancePointToLineSegment(Geometry.Utils.v2Fromv3(mousePosition), Geometry.Utils.v2Fromv3(startPointPosition), Geometry.Utils.v2Fromv3(endPointPosition));
                if (distance < closestDistance)
                {
                    closestDistance = distance;
                    lineUnderMouse = i;
                }
            }
        }
        if (m_selectionInfo.lineIndex != lineUnderMouse)
        {
            m_selectionInfo.lineIndex       = lineUnderMouse;
            m_selectionInfo.mouseIsOverLine = lineUnderMouse != -1;
            needsRepaint = true;
        }
    }    
    
    internal static float GetScaledHandleSize(Vector3 point)
    {
        // Scales the shared handle size down to 5%, so a handle size of 2 gives 0.1.
        return InGameHandles.GetHandleSize(point) * .05f;
    }
}
