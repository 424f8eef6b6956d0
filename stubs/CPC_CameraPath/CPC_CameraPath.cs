// Stands in for the Camera Path Creator asset's CPC_CameraPath: a path playback that lasts its
// time on the frame loop's clock and then raises movementStopped. No path points come with the
// stand-in (they were scene data), so the camera it drives is held, not moved.
using System;
using UnityEngine;

public class CPC_CameraPath : MonoBehaviour
{
    public Camera selectedCamera;
    public event Action<CPC_CameraPath> movementStopped;
    float m_timeLeft;
    bool m_playing;

    public void SetupPath(Camera camera, Transform follow, Transform lookAt, bool relative)
    {
        selectedCamera = camera;
    }

    public void PlayPath(float time = 10)
    {
        m_timeLeft = time;
        m_playing = true;
    }

    public void PlayPathLonger(float time)
    {
        PlayPath(time);
    }

    public void StopPath()
    {
        m_playing = false;
    }

    public bool IsPlaying()
    {
        return m_playing;
    }

    void Update()
    {
        if (m_playing && (m_timeLeft -= Time.deltaTime) <= 0)
        {
            m_playing = false;
            movementStopped?.Invoke(this);
        }
    }
}
