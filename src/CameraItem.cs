/*
 * Marks a camera for SHCamera and, while the static debug flag is on, draws an overlay for it.
 * Inactive cameras get a long line along their forward direction and a name label at their screen
 * position, and the active camera's name is shown at a fixed screen spot. The line renderer is
 * created on first use and destroyed once debug is switched off.
 */
using UnityEngine;

public class CameraItem : MonoBehaviour
{
    public static bool debug = false;

    [HideInInspector]
    public new Camera camera = null;
    [HideInInspector]
    public CameraMovement.CameraMovementEntity entity = null;

    private LineRenderer m_lineRenderer = null;
    /// <summary>
    /// Built on first access with a 1-unit-wide transparent material, so cameras that are never
    /// drawn in debug mode carry no line renderer.
    /// </summary>
    private LineRenderer lineRenderer
    {
        get
        {
            if (m_lineRenderer == null)
            {
                m_lineRenderer = gameObject.AddComponent<LineRenderer>();
                m_lineRenderer.material = new Material(Shader.Find("Transparent/Diffuse"));
                m_lineRenderer.startWidth = 1;
                m_lineRenderer.endWidth = 1;
            }
            return m_lineRenderer;
        }
    }

    private void Awake()
    {
        camera = GetComponent<Camera>();
    }

    private void Update()
    {
        if (debug && SHCamera.active != camera)
        {
            DrawDirection(camera);
        }
        // This check runs every frame, so turning debug off removes the renderer on the next
        // Update, and the getter rebuilds it if debug comes back on.
        if (debug == false && m_lineRenderer != null)
        {
            Destroy(m_lineRenderer);
            m_lineRenderer = null;
        }
    }

    public static Rect TransformToScreenSpace(Transform transform)
    {
        // The base label size of 200 by 20 is scaled by the x and y of the transform's world
        // scale, so a unit scale gives 200 by 20.
        Vector2 size = Vector2.Scale(new Vector2(200, 20), transform.lossyScale);
        Vector3 xyzCoor = SHCamera.active.WorldToScreenPoint(transform.position);
        // WorldToScreenPoint measures y from the bottom of the screen but GUI rects measure it
        // from the top, so y is flipped and then moved 20 px down. On a 1080 px screen, a point at
        // y 800 becomes 280 and then 300.
        xyzCoor.y = Screen.height - xyzCoor.y;
        xyzCoor = xyzCoor + new Vector3(0, 20);
        return new Rect(xyzCoor, size);
    }

    private void OnGUI()
    {
        if (debug && SHCamera.active != camera)
        {
            GUI.Label(TransformToScreenSpace(camera.transform), name);
        }
        if (debug && SHCamera.active == camera)
        {
            GUI.Label(new Rect(200, 0, 200, 20), "active camera:" + name);
        }
    }

    private void DrawDirection(Camera cam)
    {
        Vector3[] positions = new Vector3[] { cam.transform.position, cam.transform.position + cam.transform.forward * 1000 };
        lineRenderer.SetPositions(positions);
    }
}
