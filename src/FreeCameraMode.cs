/*
 * Camera mode for free flight driven by keys, scroll wheel and mouse. Each UpdateInput first turns
 * the sampled input into an accelerating, clamped velocity that decays when input stops, and uses
 * it to move the camera. It then does the same for a rotation velocity and applies the result.
 * Entering the mode hides and locks the cursor, and StopMode restores the cursor and zeroes both
 * velocities, so each entry starts at rest.
 */
using System;
using UnityEngine;

public class FreeCameraMode : MonoBehaviour, SHCamera.ICameraMode
{
    [SerializeField] private float m_minZoomDistance = 1;
    /// <summary>
    /// Height limits used to normalise the camera's y for the speed curves and to clamp the target
    /// y.
    /// </summary>
    [SerializeField] private float m_maxZoomDistance = 6000;

    [SerializeField] private float m_movingAccelerationRate = 3f;
    [SerializeField] private float m_movingDecelerationRate = 3f;
    [SerializeField] private float m_movingMaxSpeed = 700.0f;
    [SerializeField] private float m_scrollRate = 10f;
    /// <summary>
    /// Both curves are sampled with the normalised height, from 0 at m_minZoomDistance to 1 at
    /// m_maxZoomDistance.
    /// </summary>
    [SerializeField] private AnimationCurve m_moveSpeedMultiplierFromHeight = null;
    [SerializeField] private AnimationCurve m_scrollRateMultiplierFromHeight = null;

    [SerializeField] private float m_rotatingAccelerationRate = 0.5f;
    [SerializeField] private float m_rotatingDecelerationRate = 4f;
    [SerializeField] private float m_rotationMaxSpeed = 1f;

    private Camera m_camera;
    private Vector3 m_movingVector;
    private Vector3 m_rotatingVector;

    public void StartMode(Camera camera, Action done)
    {
        m_camera = camera;
        Cursor.visible = false;
        Screen.lockCursor = true;
    }

    public void CameraChanged(Camera camera)
    {
        // Only the camera reference changes here, so any velocity built up carries over to the new
        // camera.
        m_camera = camera;
    }

    public void StopMode()
    {
        Cursor.visible = true;
        Screen.lockCursor = false;
        m_movingVector = Vector3.zero;
        m_rotatingVector = Vector3.zero;
    }

    public void UpdateInput(SHCamera.InputData state)
    {
        // Position is computed before rotation, so this frame's movement uses the rotation from
        // the previous frame.
        m_camera.transform.position = UpdatePosition(state);
        m_camera.transform.rotation = UpdateRotation(state);
    }

    public Vector3 UpdatePosition(SHCamera.InputData state)
    {
        Vector3 newMovingVector = new Vector3(0, 0, 0);

        // AltMode doubles the sideways and forward steps only; the vertical keys and scroll are
        // not multiplied.
        int multiplier = state.InputWasPerformed(SHCamera.InputData.State.AltMode) ? 2 : 1;

        if (state.InputWasPerformed(SHCamera.InputData.State.Right))
        {
            newMovingVector.x += 1 * multiplier;
        }
        if (state.InputWasPerformed(SHCamera.InputData.State.Left))
        {
            newMovingVector.x -= 1 * multiplier;
        }

        // Zooming
        if (state.InputWasPerformed(SHCamera.InputData.State.ZoomIn))
        {
            // ZoomIn adds to y and so raises the camera, and ZoomOut lowers it.
            newMovingVector.y += 1;
        }
        if (state.InputWasPerformed(SHCamera.InputData.State.ZoomOut))
        {
            newMovingVector.y -= 1;
        }

        if (state.InputWasPerformed(SHCamera.InputData.State.Forward))
        {
            // Moving Forward
            newMovingVector.z += 1 * multiplier;
        }
        if (state.InputWasPerformed(SHCamera.InputData.State.Backward))
        {
            // Moving Backward
            newMovingVector.z -= 1 * multiplier;
        }

        // Normalised height: with limits 1 and 6000, a camera at y 3000.5 gives 0.5. It stays
        // within 0 to 1 while y stays within the clamp applied below.
        float currentZoomMultiplier = (m_camera.transform.position.y - m_minZoomDistance) / (m_maxZoomDistance - m_minZoomDistance);
        float moveSpeedMultiplier = m_moveSpeedMultiplierFromHeight.Evaluate(currentZoomMultiplier);

        newMovingVector *= moveSpeedMultiplier * m_movingMaxSpeed;
        float currentScrollRate = m_scrollRate * m_scrollRateMultiplierFromHeight.Evaluate(currentZoomMultiplier);
        // Positive scroll lowers the camera unless the inverse-zoom setting is active, which flips
        // the sign.
        newMovingVector.y -= state.scrollWheel * (CameraZoomInverseSettings.active ? -1 : 1) * currentScrollRate;

        if (newMovingVector.sqrMagnitude > 0)
        {
            // The velocity is added to the position once per call without a deltaTime factor, so
            // it acts as a step per frame. The clamp limits the length of that step to
            // m_movingMaxSpeed.
            m_movingVector += newMovingVector * m_movingAccelerationRate * Time.deltaTime;
            m_movingVector = Vector3.ClampMagnitude(m_movingVector, m_movingMaxSpeed);
        }
        else
        {
            // With no input, the velocity loses rate times deltaTime of itself each frame. With
            // rate 3 at 0.02 s, that is 6 percent per frame.
            m_movingVector -= m_movingVector * m_movingDecelerationRate * Time.deltaTime;
        }

        Quaternion lookQuaternion = m_camera.transform.rotation;
        Vector3 eulerAngles = lookQuaternion.eulerAngles;
        // Pitch is zeroed so forward and sideways movement follows the camera's heading along the
        // ground instead of tilting up or down.
        eulerAngles.x = 0;
        lookQuaternion.eulerAngles = eulerAngles;
        Vector3 targetPosition = m_camera.transform.position + lookQuaternion * m_movingVector;
        // The result stays between the zoom limits whatever the velocity is.
        targetPosition.y = Mathf.Max(targetPosition.y, m_minZoomDistance);
        targetPosition.y = Mathf.Min(targetPosition.y, m_maxZoomDistance);

        return targetPosition;
    }

    private Quaternion UpdateRotation(SHCamera.InputData state)
    {
        Vector3 newRotatingVector = Vector3.zero;

        if (state.InputWasPerformed(SHCamera.InputData.State.RotateLeft))
        {
            // Rotating left
            newRotatingVector.y = 1;
        }

        // Checked after RotateLeft, so holding both keys gives -1 and right wins; likewise
        // RotateDown wins over RotateUp.
        if (state.InputWasPerformed(SHCamera.InputData.State.RotateRight))
        {
            // Rotating right
            newRotatingVector.y = -1;
        }

        if (state.InputWasPerformed(SHCamera.InputData.State.RotateUp))
        {
            // Rotating up
            newRotatingVector.x = 1;
        }

        if (state.InputWasPerformed(SHCamera.InputData.State.RotateDown))
        {
            // Rotating down
            newRotatingVector.x = -1;
        }

        var mouseVector = state.mouseVector;
        // This subtracts mouse y from pitch and adds mouse x to yaw, so moving the mouse right
        // turns the camera right.
        newRotatingVector -= new Vector3(mouseVector.y, -mouseVector.x, 0);

        if (newRotatingVector.sqrMagnitude > 0)
        {
            m_rotatingVector += newRotatingVector * m_rotatingAccelerationRate * Time.deltaTime;
            m_rotatingVector = Vector3.ClampMagnitude(m_rotatingVector, m_rotationMaxSpeed);
        }
        else
        {
            m_rotatingVector -= m_rotatingVector * m_rotatingDecelerationRate * Time.deltaTime;
        }

        // The rotation velocity is multiplied by the maximum speed again and added to the local
        // Euler angles as degrees. With a maximum of 1, the camera turns at most 1 degree per axis
        // each frame.
        return Quaternion.Euler(m_camera.transform.localEulerAngles + m_rotatingVector * m_rotationMaxSpeed);
    }
}
