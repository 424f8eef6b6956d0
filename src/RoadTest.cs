/*
 * Builds a line element from the prefab's content and re-extrudes its mesh every frame, in edit
 * mode as well as play mode. The mesh follows a cubic Bezier through four transforms. The control
 * points are made relative to this object by subtracting its position.
 */
using DrateLix.Builders;
using UnityEngine;

[ExecuteInEditMode]
public class RoadTest : MonoBehaviour
{
    public Transform p0;
    public Transform p1;
    public Transform p2;
    public Transform p3;

    public LineElement prefab;

    private LineElement m_line;
    
    /// <summary>
    /// The same ten-element array is passed to every path generation call.
    /// </summary>
    private OrientedPoint[] m_orientedPoints = new OrientedPoint[10];

    void Awake()
    {
        m_line = CreateRoadLine(prefab, p0.position, p1.position, p2.position, p3.position);    
    }

    private void OnDestroy()
    {
        // Tears down the line created in Awake when this component goes away.
        m_line.Destroy();
    }

    void Update()
    {
        UpdateRoadLine(m_line, p0.position, p1.position, p2.position, p3.position);   
    }

    LineElement CreateRoadLine(LineElement prefab, 
        Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3)
    {
        LineElement roadLine = new LineElement(prefab.content, null);
        roadLine.Init();
        UpdateRoadLine(roadLine, p0, p1, p2, p3);
        return roadLine;
    }
    
    void UpdateRoadLine(LineElement roadLine, 
        Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3)
    {
        roadLine.bezier3D = new CubicBezier3D(
            p0 - transform.position, p1 - transform.position, p2 - transform.position, p3 - transform.position);
        OrientedPoint[] pts = roadLine.bezier3D.GenerateAndApplyPathToArray(m_orientedPoints);
        SplineUtilities.Extrude(roadLine.mesh, roadLine.extrudeShape, pts);
    }
}
