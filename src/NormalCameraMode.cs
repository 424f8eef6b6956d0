/*
 * Moves a camera that orbits a ground target point. Each UpdateInput call applies double-click
 * travel, panning, zooming and rotation from the input state, then places the camera from the
 * target, distance and height offset, and advances any automatic travel. Zooming runs before
 * rotation because it refreshes m_nextMaxPitch, the tilt limit that rotation clamps against in the
 * same frame. StartMode and CameraChanged work the other way: they derive the target, distance,
 * tilt ratio and zoom step from the camera's current transform. StartMode must run before the
 * first UpdateInput, since it sets m_camera. An optional polygon limits where the target may go.
 */
using Settings;
using UnityEngine;
using UnityEngine.Extensions;
using UnityEngine.UI;

public class NormalCameraMode : MonoBehaviour, SHCamera.ICameraMode
{
    [SerializeField]
    private float m_doubleClickTimeWindow = 0.3f;

    [Header("Pan")]
    [SerializeField]
    private float m_panSpeed = 25f;
    [SerializeField]
    private float m_rotationSpeed = 25f;
    [SerializeField]
    private float m_smoothingFactor = 0.25f;

    [SerializeField]
    private float m_defaultYOffset = 30f;
    [SerializeField]
    private float m_defaultFieldOfView = 18f;

    [Header("Zoom")]
    [SerializeField]
    private AnimationCurve m_moveZoomCoefficient;
    [SerializeField]
    private AnimationCurve m_zoomCurve = new AnimationCurve();
    [SerializeField]
    private int m_zoomSteps = 30;
    [SerializeField]
    private float m_minZoomDistance = 20f;
    [SerializeField]
    private float m_maxZoomDistance = 6000f;

    [Header("Mouse")]
    [SerializeField]
    private float m_mouseRotationMultiplier = 0.2f;
    [SerializeField]
    private float m_mousePanMultiplier = 0.1f;
    [SerializeField]
    private int m_screenEdgeSize = 10;
    [SerializeField]
    private float screenEdgeSpeed = 1f;

    [Header("Input")]
    [SerializeField]
    private bool m_useKeyboardInput = false;
    [SerializeField]
    private bool m_useMouseInput = false;
    [SerializeField]
    private bool m_allowDoubleClickMovement = false;

    [Header("Screen edge moving")]
    [SerializeField]
    private bool m_allowScreenEdgeMovement = false;
    [SerializeField]
    private bool m_increaseSpeedWhenZoomedOut = false;

    [Header("Follow")]
    [SerializeField]
    private bool m_doingAutoMovement = false;
    [SerializeField]
    private float m_goToSpeed;

    [Header("Pitch")]
    [SerializeField]
    private float m_maxPitchForMaxHeight = 15f;
    [SerializeField]
    private float m_maxPitchForMinHeight = 85f;
    /// <summary>
    /// Tilt from straight down, in degrees, below which zoom changes leave the pitch alone.
    /// </summary>
    [SerializeField]
    private float m_pitchBlindZone = 11f;
    private float m_currentMaxPitch = -1;
    private float m_nextMaxPitch;
    /// <summary>
    /// Share of the allowed tilt now in use, (90 - pitch) / max tilt. Zooming re-applies it so the
    /// camera keeps its relative tilt as the limit changes.
    /// </summary>
    private float m_currentPitchRelation = 1;

    [Header("Other")]
    [SerializeField]
    private bool m_applySmoothing = false;
    [SerializeField]
    private bool m_adaptToTerrainHeight = false;

    private CameraMovement.CameraMovementEntity m_entity;

    private Geometry.FastShape m_cameraRestriction;

    /// <summary>
    /// World height added on top of the orbit position; reset to the default when automatic travel
    /// ends or is cancelled.
    /// </summary>
    float m_cameraYOffset;
    Vector3 m_cameraTarget;
    Camera m_camera;
    /// <summary>
    /// Index in 0..m_zoomSteps. Zooming in lowers it, and m_zoomCurve maps index / m_zoomSteps to
    /// the zoom scalar.
    /// </summary>
    int m_currentZoomStep;
    /// <summary>
    /// Fractional keyboard zoom steps carried between frames until they add up to a whole step.
    /// </summary>
    float m_keyboardZoomRemainder;

    [HideInInspector]
    Terrain terrain;

    Vector3 m_lastPanSpeed = new Vector3(0, 0, 0);
    DoubleClickDetector m_doubleClickDetector;
    float m_prevCameraDistanceChange;
    float m_currentCameraDistance;

    private Vector3 m_goingToCameraTarget;
    WindowManager m_windowManager;

    public float minZoomDistance
    {
        get { return m_minZoomDistance; }
    }
    public float maxZoomDistance
    {
        get { return m_maxZoomDistance; }
    }
    public float currentZoomScalarValue
    {
        get
        {
            // 0 at the minimum distance and 1 at the maximum. With the defaults, a distance of
            // 3010 gives (3010 - 20) / 5980 = 0.5.
            return (m_currentCameraDistance - m_minZoomDistance) / (maxZoomDistance - m_minZoomDistance);
        }
    }

    public void StartMode(Camera camera, System.Action done)
    {
        // The setting is read once here; later changes arrive through ScreenEdgeEvent, which is
        // subscribed in Start.
        m_allowScreenEdgeMovement = ScreenEdgeMovementSettings.active;

        m_camera = camera;

        m_cameraYOffset = m_defaultYOffset;
        m_camera.fieldOfView = m_defaultFieldOfView;
        UpdateFromPosition();
    }

	void ScreenEdgeEvent(bool active)
    {
        m_allowScreenEdgeMovement = active;
    }

    public void UpdateInput(SHCamera.InputData state)
    {
        if (m_allowDoubleClickMovement)
        {
            UpdateDoubleClick(state);
        }

        if (m_doingAutoMovement)
        {
            // Any input cancels travel started by GoTo or a double click and restores the default
            // height offset.
            if (state.hasInput)
            {
                m_doingAutoMovement = false;
                m_cameraYOffset = m_defaultYOffset;
            }
        }

        UpdatePanning(state);
        UpdateZooming(state);
        UpdateRotation(state);
        UpdatePosition();
        UpdateAutoMovement();

        m_currentMaxPitch = m_nextMaxPitch;
    }

    public void CameraChanged(Camera camera)
    {
        m_camera = camera;
        UpdateFromPosition();
	}

    public void StopMode()
    {

    }

    void OnDestroy()
    {
        ScreenEdgeMovementSettings.UpdateEvent -= ScreenEdgeEvent;
    }

    public void SetCameraRestriction(Shape shape)
    {
        if (shape == null)
        {
            m_cameraRestriction = null;
        }
        else
        {
            // Wraps the shape for the containment tests in UpdatePanning; null removes the
            // restriction.
            m_cameraRestriction = new Geometry.FastShape(shape);
        }
    }

    public void GoTo(Vector3 position)
    {
        // Only records the destination; UpdateAutoMovement moves the target toward it on later
        // UpdateInput calls.
        m_doingAutoMovement = true;
        m_goingToCameraTarget = position;
    }

    private void Start()
    {
        ScreenEdgeMovementSettings.UpdateEvent += ScreenEdgeEvent;

        m_doubleClickDetector = gameObject.AddComponent<DoubleClickDetector>();
        m_doubleClickDetector.doubleClickTimeWindow = m_doubleClickTimeWindow;

        m_windowManager = DrateLix.Utilities.DependencyResolver.Get<UIController>(true).windowManager;
    }

    private void UpdatePanning(SHCamera.InputData state)
    {
        // Pan direction in the camera's yaw frame: x moves sideways, z moves forward.
        Vector3 lowerZoomFactors = new Vector3(0, 0, 0);
        bool isShiftPressed = state.InputWasPerformed(SHCamera.InputData.State.AltMode);

        if (m_useKeyboardInput)
        {
            // AltMode doubles keyboard pan speed.
            int multiplier = isShiftPressed ? 2 : 1;
            if (state.InputWasPerformed(SHCamera.InputData.State.Left))
                lowerZoomFactors.x -= 1 * multiplier;

            if (state.InputWasPerformed(SHCamera.InputData.State.Backward))
                lowerZoomFactors.z -= 1 * multiplier;

            if (state.InputWasPerformed(SHCamera.InputData.State.Right))
                lowerZoomFactors.x += 1 * multiplier;

            if (state.InputWasPerformed(SHCamera.InputData.State.Forward))
                lowerZoomFactors.z += 1 * multiplier;
        }

        // Screen-edge panning pauses while a UI window is open. A cursor within m_screenEdgeSize
        // pixels of an edge pushes the view that way.
        if (m_allowScreenEdgeMovement && !m_windowManager.HasActiveWindowOpened())
        {
            if (state.mousePosition.x < m_screenEdgeSize)
            {
                lowerZoomFactors.x -= screenEdgeSpeed;
            }
            else if (state.mousePosition.x > Screen.width - m_screenEdgeSize)
            {
                lowerZoomFactors.x += screenEdgeSpeed;
            }

            if (state.mousePosition.y < m_screenEdgeSize)
            {
                lowerZoomFactors.z -= screenEdgeSpeed;
            }
            else if (state.mousePosition.y > Screen.height - m_screenEdgeSize)
            {
                lowerZoomFactors.z += screenEdgeSpeed;
            }
        }

        if (m_useMouseInput)
        {
            if (state.GetMouseButton(2) && isShiftPressed)
            {
                Vector3 mouseDelta = state.deltaMousePosition;
                // Middle button with AltMode drags the view. The delta is negated, so moving the
                // mouse right shifts the target left.
                lowerZoomFactors += new Vector3(-mouseDelta.x, 0, -mouseDelta.y) * m_mousePanMultiplier;
            }
        }
        // Scales all pan input by a curve over the zoom scalar, so pan speed can depend on the
        // zoom level.
        lowerZoomFactors *= m_moveZoomCoefficient.Evaluate((m_currentCameraDistance - m_minZoomDistance) / (maxZoomDistance - m_minZoomDistance));
        Vector3 finalPanSpeed = lowerZoomFactors;
        if (m_applySmoothing)
        {
            // Eases toward the new direction by m_smoothingFactor each frame. With 0.25, a jump
            // from 0 to 1 gives 0.25, then 0.4375.
            finalPanSpeed = Vector3.Lerp(m_lastPanSpeed, lowerZoomFactors, m_smoothingFactor);
            m_lastPanSpeed = finalPanSpeed;
        }

        Quaternion rotation = m_camera.transform.rotation;
        Vector3 tmpAngles = rotation.eulerAngles;
        // Zeroing the pitch keeps panning level, so only yaw turns the direction.
        tmpAngles.x = 0;
        rotation.eulerAngles = tmpAngles;

        // At a distance of 400, this makes panning 20 times faster.
        float speedMultiplier = m_increaseSpeedWhenZoomedOut ? Mathf.Sqrt(m_currentCameraDistance) : 1f;
        Vector3 nextPosition = m_cameraTarget + rotation * finalPanSpeed * m_panSpeed * speedMultiplier * Time.deltaTime;
        Vector2 nextXZ = Geometry.Utils.v2Fromv3(nextPosition);

        // If the next target falls outside the restriction, it is placed at the closest point on
        // the restriction's polygon instead, rebuilt with 0 as its height.
        if (m_cameraRestriction == null || m_cameraRestriction.ContainsPoint(nextXZ))
        {
            m_cameraTarget = nextPosition;
        }
        else
        {
            Vector2 closestPoint;
            Geometry.Utils.GetClosestPointOnPolygonArray(m_cameraRestriction.points, nextXZ, out closestPoint);
            m_cameraTarget = Geometry.Utils.v3Fromv2(closestPoint, 0);
        }
    }

    private void UpdateRotation(SHCamera.InputData state)
    {
        float addedRotationX = 0f;
        float addedRotationY = 0f;

        if (m_useKeyboardInput)
        {
            // Keys assign rather than add, so when opposing keys are both held the later check
            // wins. 60 * deltaTime is about 1 per frame at 60 fps, then scaled by m_rotationSpeed.
            if (state.InputWasPerformed(SHCamera.InputData.State.RotateLeft))
                addedRotationX = 1f * Time.deltaTime * 60;
            if (state.InputWasPerformed(SHCamera.InputData.State.RotateRight))
                addedRotationX = -1f * Time.deltaTime * 60;

            if (state.InputWasPerformed(SHCamera.InputData.State.RotateUp))
                addedRotationY = 1f * Time.deltaTime * 60;
            if (state.InputWasPerformed(SHCamera.InputData.State.RotateDown))
                addedRotationY = -1f * Time.deltaTime * 60;
        }

        if (m_useMouseInput)
        {
            if (state.GetMouseButton(2))
            {
                // Without AltMode the middle button rotates; with AltMode it pans. addedRotationX
                // drives yaw and addedRotationY drives pitch, each optionally inverted by a
                // setting.
                if (!state.InputWasPerformed(SHCamera.InputData.State.AltMode))
                {
                    Vector2 mouseDelta = state.deltaMousePosition;
                    addedRotationX += (MouseXInverseSettings.active ? -1 : 1) * mouseDelta.x * m_mouseRotationMultiplier;
                    addedRotationY -= (MouseYInverseSettings.active ? -1 : 1) * mouseDelta.y * m_mouseRotationMultiplier;
                }
            }
        }

        Vector3 currentRotation = m_camera.transform.localEulerAngles;
        float maxPitch = m_nextMaxPitch;
        // Pitch is clamped to [90 - maxPitch, 90], where 90 looks straight down. With the defaults
        // the camera can tilt down to 5 degrees at full zoom-in, but only to 75 at full zoom-out.
        float newRotationX = Mathf.Min(90f, Mathf.Max(90f - maxPitch, currentRotation.x + addedRotationY * m_rotationSpeed));
        float newRotationY = currentRotation.y + addedRotationX * m_rotationSpeed;

        m_camera.transform.rotation = Quaternion.Euler(newRotationX, newRotationY, 0f);

        // The ratio is refreshed only on user rotation, so pitch changes made by zooming do not
        // overwrite it.
        if (addedRotationX != 0 || addedRotationY != 0)
            m_currentPitchRelation = (90f - m_camera.transform.eulerAngles.x) / m_nextMaxPitch;

    }

    private void UpdateZooming(SHCamera.InputData state)
    {
        float zoomToChange = 0f;
        float addedZoomStep = 0f;

        if (m_useKeyboardInput)
        {
            if (state.InputWasPerformed(SHCamera.InputData.State.ZoomIn))
                m_keyboardZoomRemainder += 1f * Time.deltaTime * 60;
            if (state.InputWasPerformed(SHCamera.InputData.State.ZoomOut))
                m_keyboardZoomRemainder -= 1f * Time.deltaTime * 60;
            // The cast truncates toward zero. At deltaTime 0.016 a held key adds 0.96: no step on
            // the first frame, then one step on the second with 0.92 left over.
            float wholeKeyboardSteps = (int)m_keyboardZoomRemainder;
            m_keyboardZoomRemainder -= wholeKeyboardSteps;
            addedZoomStep += wholeKeyboardSteps;
        }

        if (m_useMouseInput)
        {
            // Scroll input may be fractional; the (int) cast below drops the fraction.
            addedZoomStep += state.scrollWheel * (CameraZoomInverseSettings.active ? -1 : 1);
        }

        if (addedZoomStep != 0f)
        {
            m_currentZoomStep -= (int)addedZoomStep; // Minus since zoomStep is inversed.
            float targetZoomValue = currentZoomScalarValue;
            // Clamping keeps the step in 0..m_zoomSteps before it is mapped through m_zoomCurve.
            m_currentZoomStep = Mathf.Clamp(m_currentZoomStep, 0, m_zoomSteps);
            targetZoomValue = m_zoomCurve.Evaluate((float)m_currentZoomStep / m_zoomSteps);
            // The change is the scalar gap times the maximum distance: current 0.5 and target 0.4
            // with 6000 gives -600. Resetting the previous change restarts the smoothing from
            // zero.
            zoomToChange = -(currentZoomScalarValue - targetZoomValue) * maxZoomDistance;
            m_prevCameraDistanceChange = 0;
        }

        float smoothedZoom = zoomToChange;

        if (m_applySmoothing)
        {
            // On later frames zoomToChange is 0, so the change shrinks by (1 - factor) each frame.
            // With 0.25 and -600 this gives -150, -112.5, -84.4 and so on, adding up to -600 if
            // not clamped.
            smoothedZoom = Mathf.Lerp(m_prevCameraDistanceChange, zoomToChange, m_smoothingFactor);
            m_prevCameraDistanceChange = smoothedZoom;
        }

        m_currentCameraDistance += smoothedZoom;
        m_currentCameraDistance = Mathf.Max(m_minZoomDistance, Mathf.Min(maxZoomDistance, m_currentCameraDistance));

        // Allowed tilt from vertical grows as the camera comes closer: with the defaults, 15
        // degrees at maximum distance and 85 at minimum.
        m_nextMaxPitch = Mathf.Lerp(m_maxPitchForMaxHeight, m_maxPitchForMinHeight, (1f - currentZoomScalarValue));

        if (m_currentMaxPitch == -1)
            m_currentMaxPitch = m_nextMaxPitch;
        Vector3 currentRotation = m_camera.transform.eulerAngles;
        // Re-applies the stored tilt ratio to the new limit, unless the camera is within the blind
        // zone of vertical or uses less than 80% of its allowed tilt. A ratio of 0.9 with a limit
        // of 50 gives a pitch of 90 - 45 = 45.
        if ((90f - m_camera.transform.eulerAngles.x) >= m_pitchBlindZone && m_currentPitchRelation >= 0.8f)
        {
            currentRotation.x = 90f - m_currentPitchRelation * m_nextMaxPitch;
            m_camera.transform.eulerAngles = currentRotation;
        }
    }

    private void UpdatePosition()
    {
        // Moves back along the camera's own forward axis, since Translate works in local space,
        // then raises the camera by the offset in world space.
        m_camera.transform.position = m_cameraTarget;
        m_camera.transform.Translate(Vector3.back * m_currentCameraDistance);
        m_camera.transform.position += Vector3.up * m_cameraYOffset;

        if (m_adaptToTerrainHeight && terrain != null)
        {
            // Keeps the camera at least 10 units above the sampled terrain height.
            m_camera.transform.SetPosition(y: Mathf.Max(terrain.SampleHeight(m_camera.transform.position) + terrain.transform.position.y + 10, m_camera.transform.position.y));
        }
    }

    private void UpdateFromPosition()
    {
        // Reverses UpdatePosition: it removes the height offset and casts along the view direction
        // onto the y = 0 plane. If the ray misses, all state is left unchanged.
        Vector3 cameraStandPosition = m_camera.transform.position - Vector3.up * m_cameraYOffset;
        Plane plane = new Plane(Vector3.up, Vector3.zero);
        float dist;
        Ray ray = new Ray(cameraStandPosition, m_camera.transform.forward);
        Debug.DrawRay(ray.origin, ray.direction * 1000, Color.red, 5f);
        if (plane.Raycast(ray, out dist))
        {
            m_currentCameraDistance = dist;
            m_cameraTarget = ray.GetPoint(m_currentCameraDistance);

            m_nextMaxPitch = Mathf.Lerp(m_maxPitchForMaxHeight, m_maxPitchForMinHeight, (1f - currentZoomScalarValue));
            m_currentPitchRelation = (90f - m_camera.transform.eulerAngles.x) / m_nextMaxPitch;

            // Picks the zoom step whose curve value best matches the derived zoom scalar, so later
            // zooming continues from the current view.
            m_currentZoomStep = Mathf.RoundToInt(GetCurveTimeForValue(m_zoomCurve, currentZoomScalarValue, 20) * m_zoomSteps);
            float targetZoomValue = m_zoomCurve.Evaluate((float)m_currentZoomStep / m_zoomSteps);
        }
    }

    /// <summary>
    /// Searches for the time at which the curve reaches value. It starts at the first key with a
    /// step of the full key span. Each pass moves to currentTime + step if that is closer, then
    /// halves the step and points it by the sign of value minus the current value, which homes in
    /// when the curve rises with time. For a linear 0..1 curve and value 0.5, it jumps to 0.5 on
    /// the second pass and stays. The curve needs at least one key.
    /// </summary>
    float GetCurveTimeForValue(AnimationCurve curveToCheck, float value, int accuracy)
    {
        float startTime = curveToCheck.keys[0].time;
        float endTime = curveToCheck.keys[curveToCheck.length - 1].time;

        float currentTime = startTime;
        float currentDelta = endTime - startTime;

        for (int iteration = 0; iteration < accuracy; iteration++)
        {
            float currentValue = curveToCheck.Evaluate(currentTime);
            float distance = Mathf.Abs(value - currentValue);

            float testingTime = currentTime + currentDelta;
            float testingValue = curveToCheck.Evaluate(testingTime);
            if (Mathf.Abs(value - testingValue) < distance)
            {
                // We came closer!
                currentTime = testingTime;
                currentValue = testingValue;
            }

            currentDelta = Mathf.Abs(currentDelta * 0.5f) * Mathf.Sign(value - currentValue);
        }

        return currentTime;
    }

    internal void NewGame()
    {
        // Starts at the middle step, 15 of 30 with the defaults.
        m_currentZoomStep = m_zoomSteps / 2;
        m_currentCameraDistance = cameraDistanceForZoomStep(m_currentZoomStep);
    }

    float cameraDistanceForZoomStep(int zoomStep)
    {
        // With a curve value of 0.5 and the default range, this gives 20 + 0.5 * 5980 = 3010.
        return m_minZoomDistance + m_zoomCurve.Evaluate((float)zoomStep / m_zoomSteps) * (maxZoomDistance - m_minZoomDistance);
    }

    void UpdateDoubleClick(SHCamera.InputData input)
    {
        if (m_doubleClickDetector.IsDoubleClick())
        {
            // Needs a terrain with a Collider. The hit point keeps the current target height, so
            // the travel stays level.
            if (terrain && terrain.GetComponent<Collider>())
            {
                float cameraTargetHeight = m_cameraTarget.y;
                Collider terrainCollider = terrain.GetComponent<Collider>();
                Ray ray = m_camera.ScreenPointToRay(input.mousePosition);
                RaycastHit hit = new RaycastHit();
                if (terrainCollider.Raycast(ray, out hit, Mathf.Infinity))
                {
                    Vector3 hitPoint = hit.point;
                    hitPoint.y = cameraTargetHeight;
                    GoTo(hitPoint);
                }
            }
        }
    }

    void UpdateAutoMovement()
    {
        if (m_doingAutoMovement)
        {
            // Moves a fixed fraction of the remaining gap each frame, not scaled by deltaTime:
            // with a speed of 0.1, a 100-unit gap becomes 90, then 81.
            m_cameraTarget = Vector3.Lerp(m_cameraTarget, m_goingToCameraTarget, m_goToSpeed);

            // Travel ends within 1 unit of the destination and restores the default height offset.
            if (Vector3.Distance(m_goingToCameraTarget, m_cameraTarget) < 1)
            {
                m_doingAutoMovement = false;
                m_cameraYOffset = m_defaultYOffset;
            }
        }
    }

    private void OnDrawGizmos()
    {
        Gizmos.DrawCube(m_cameraTarget, new Vector3(2, 2, 2));
    }
}
