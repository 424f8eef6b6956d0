/*
 * Starts video recording on this object's IVideoRecorder when a cinematic begins, and ends it on
 * Cut.
 */
using UnityEngine;

public class CinematicCameraRecordingAction : MonoBehaviour, ICinematic
{
    public void Action()
    {
        gameObject.GetComponent<IVideoRecorder>().BeginRecording();
    }

    public void Cut()
    {
        gameObject.GetComponent<IVideoRecorder>().EndRecording();
    }
}
