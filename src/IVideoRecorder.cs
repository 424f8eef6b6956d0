/*
 * Video recorder tied to a GameObject; BeginRecording returns a bool and EndRecording ends the
 * recording.
 */
using UnityEngine;

public interface IVideoRecorder
{
    GameObject gameObject { get; }
    bool BeginRecording();
    void EndRecording();
}
