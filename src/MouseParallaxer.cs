/*
 * Tilts one transform and shifts another as the mouse moves away from the screen centre, either at
 * once or eased toward the target. A Canvas on the same object is needed: its rect size times its
 * scale factor gives the screen size in pixels.
 */
using UnityEngine;
public class MouseParallaxer : MonoBehaviour {
    [SerializeField] private Transform m_rotateObject;
    [SerializeField] private Vector3   m_rotationAtZero;
    [SerializeField] private Vector3   m_shiftRotation;
    [SerializeField] private Transform m_moveObject;
    [SerializeField] private Vector3   m_positionAtZero;
    [SerializeField] private Vector3   m_shiftPosition;
    [SerializeField] private float     m_smoothSpeed;
    [SerializeField] private bool      m_smooth;

    private RectTransform  m_rect;

    private Quaternion m_targetRotation;
    private Vector3 m_targetPosition;
    void Start()
    {
        m_rect = transform as RectTransform;
    }

    void Update()
    {
        var canvas = GetComponent<Canvas>();
        Vector3 mousePosition = Input.mousePosition;

        Vector2 screenSize = m_rect.sizeDelta * canvas.scaleFactor;

        // Each factor is 0.5 - mouse/size: 0 at the centre, 0.5 at the left or bottom edge and
        // -0.5 at the right or top. Vertical movement drives rotation about x and horizontal
        // movement about y. With m_shiftRotation.x 10 and the mouse at the left edge, the y angle
        // shifts by 5 degrees.
        Vector3 vecRotationShift  = new Vector3(m_shiftRotation.y * (0.5f - mousePosition.y / screenSize.y), m_shiftRotation.x * (0.5f - mousePosition.x / screenSize.x), 0);
        vecRotationShift = m_rotationAtZero + vecRotationShift;

        Vector3 fromVectorToVector = vecRotationShift;
        m_targetRotation = Quaternion.Euler(fromVectorToVector);

        Vector3 vecPositionShift = new Vector3(m_shiftPosition.x * (0.5f - mousePosition.x / screenSize.x), m_shiftPosition.y * (0.5f - mousePosition.y / screenSize.y), 0);
        m_targetPosition = m_positionAtZero + vecPositionShift;

        if(m_smooth)
        {
            // Speed is the full shift range divided by m_smoothSpeed, so crossing the whole range
            // takes about m_smoothSpeed seconds. A 20-unit position shift with m_smoothSpeed 2
            // moves at 10 units per second.
            float speedRotation = m_shiftRotation.magnitude / m_smoothSpeed;
            float speedPosition =  m_shiftPosition.magnitude / m_smoothSpeed;
            m_rotateObject.rotation = Quaternion.RotateTowards(m_rotateObject.rotation, m_targetRotation, Time.deltaTime * speedRotation);
            m_moveObject.position   = Vector3.MoveTowards(m_moveObject.position, m_targetPosition, Time.deltaTime * speedPosition);
        }
        else
        {
            m_rotateObject.rotation = m_targetRotation;
            m_moveObject.position   = m_targetPosition;
        }
    }
}
