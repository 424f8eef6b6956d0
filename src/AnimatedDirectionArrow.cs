/*
 * Builds a flat arrow mesh during Awake and sizes it to the object's footprint. The mesh sits on a
 * hidden child object, and callers then switch it on and off with TryShow and Hide. The footprint
 * is the serialized bounds when m_useBounds is set. Otherwise it is the default-layer bounds of
 * the required ObjectBoundsShape. When an owner is assigned, TryShow asks it through
 * IAnimatedArrowOwner whether the arrow may appear. The component creates the mesh itself and
 * destroys it in OnDestroy.
 */
using UnityEngine;

[RequireComponent(typeof(ObjectBoundsShape))]
public class AnimatedDirectionArrow : MonoBehaviour
{
    [SerializeField]
    Material m_arrowMaterial = null;

    [SerializeField]
    bool m_reversedDirection = false;

    [SerializeField]
    bool m_rotated = false;

    [SerializeField]
    bool m_useBounds = false;

    [SerializeField]
    Bounds m_bounds;

    [SerializeField]
    float m_rotation = 90;

    [SerializeField]
    float m_height = 0.015f;

    private Mesh m_mesh;
    private MeshRenderer m_meshRenderer;

    private GameObject m_meshGameObject;

    /// <summary>
    /// Must implement IAnimatedArrowOwner to take part in TryShow; if the assigned behaviour does
    /// not, TryShow returns false and the arrow stays hidden.
    /// </summary>
    [SerializeField]
    [ConfirmsInterface(typeof(IAnimatedArrowOwner))]
    private MonoBehaviour m_owner;

    /// <summary>
    /// Divides the arrow's depth to give the last GridMesh argument: with the default of 5 and a
    /// depth of 2, that argument is 0.4.
    /// </summary>
    [SerializeField]
    float widthPercentage = 5;

    void Awake()
    {
        m_meshGameObject = new GameObject("AnimatedDirectionArrow");
        m_meshGameObject.transform.SetParent(transform, false);

        if (!m_useBounds)
        {
            m_bounds = GetComponent<ObjectBoundsShape>().GetBounds(ShapeLayer.Default);
        }

        // When rotated, the x and z extents swap so the mesh is laid out along the axis it faces
        // after the yaw applied below.
        float sizeX = m_rotated ? m_bounds.size.z : m_bounds.size.x;
        float sizeZ = m_rotated ? m_bounds.size.x : m_bounds.size.z;
        m_mesh = new Mesh();
        GridMesh.CreateMesh(m_mesh, sizeX, sizeZ, 1, sizeZ / widthPercentage);

        m_meshGameObject.AddComponent<MeshFilter>().mesh = m_mesh;
        m_meshRenderer = m_meshGameObject.AddComponent<MeshRenderer>();
       
        m_meshRenderer.sharedMaterial = m_arrowMaterial;
        m_meshRenderer.sortingOrder = 102;

        m_meshGameObject.transform.localPosition = m_bounds.center + (Vector3.up * m_height);
        m_meshGameObject.transform.localRotation = m_rotated == false ? Quaternion.identity : Quaternion.Euler(0, m_rotation, 0);
        // A z scale of -1 mirrors the mesh so the arrow points the opposite way.
        m_meshGameObject.transform.localScale = new Vector3(1, 1, m_reversedDirection ? -1 : 1);

        // Starts hidden; only TryShow makes it visible.
        m_meshGameObject.SetActive(false);
    }

    void OnDestroy()
    {
        Destroy(m_mesh);
    }

    void Start()
    {
    }

    public void Hide()
    {
        m_meshGameObject.SetActive(false);
    }

    public bool TryShow()
    {
        if (m_owner != null)
        {
            IAnimatedArrowOwner owner = m_owner as IAnimatedArrowOwner;
            if (owner != null && owner.CanShowArrow(this))
            {
                m_meshGameObject.SetActive(true);
                return true;
            }
            else
            {
                return false;
            }
        }

        m_meshGameObject.SetActive(true);
        return true;
    }

	void Update()
    {
	}
}
