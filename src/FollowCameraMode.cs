/*
 * Camera mode that keeps the camera at a fixed offset from a target object, setting its position
 * from the target on every input update. It reports completion through the done callback when Esc
 * is sampled.
 */
using System;
using UnityEngine;

public class FollowCameraMode : MonoBehaviour, SHCamera.ICameraMode
{
    [SerializeField] private GameObject m_trajectoryContainer = null;

    private Action m_actionDone;
    private GameObject m_object;
    private Vector3 m_offset;
    private Camera m_camera;
    private string m_trajectoryName;
    private float m_duration;


    public void Follow(string name, float duration)
    {
    }

    public void Follow(GameObject obj, Vector3 position)
    {
        m_object = obj;
        m_offset = position;
    }

    public void Follow(GameObject obj)
    {
        m_object = obj;
        // The offset is taken from the camera's current position, so StartMode or CameraChanged
        // must have supplied a camera first. SHCamera.Follow does this through ForceSetupMode.
        m_offset = m_camera.transform.position - obj.transform.position;
    }

    public void StartMode(Camera camera, Action done)
    {
        m_camera = camera;
        m_actionDone = done;
    }

    public void CameraChanged(Camera camera)
    {
        m_camera = camera;
    }

    public void StopMode()
    {
    }

    public void UpdateInput(SHCamera.InputData state)
    {
        if (state.InputWasPerformed(SHCamera.InputData.State.Esc))
        {
            // SHCamera's callback switches to normal mode, which calls StopMode here. The position
            // below is still applied in this same call.
            m_actionDone?.Invoke();
        }
        m_camera.transform.position = m_object.transform.position + m_offset;
    }
}
