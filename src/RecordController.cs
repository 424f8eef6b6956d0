/*
 * Each press of S toggles the assigned ScreenRecorder: it starts recording when idle and stops it
 * otherwise.
 */
using UnityEngine;

public class RecordController : MonoBehaviour
{
    public ScreenRecorder recorder;

    private void Update()
    {
        if (Input.GetKeyDown(KeyCode.S))
        {
            if (!recorder.IsRecording())
            {
                recorder.StartRecording();
            }
            else
            {
                recorder.StopRecording();
            }
        }
    }
}
