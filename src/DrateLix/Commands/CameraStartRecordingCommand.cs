/*
 * Starts recording on one camera, found by the hierarchy path "Cameras/" plus its name. CanBeDone
 * blocks only when no such object exists. Execute then takes its IVideoRecorder component and
 * begins recording.
 */
using UnityEngine;

namespace DrateLix.Commands
{
    [System.Serializable]
    public class CameraStartRecordingCommand : ICommand
    {
        string name;
        public CameraStartRecordingCommand(string name)
        {
            this.name = name;
        }

        public bool CanBeDone(IBlackBoard commandBoard, out CommandBlocker reason)
        {
            reason = CommandBlocker.NoBlockers;
            if (GameObject.Find("Cameras/" + name) == null)
            {
                reason = new CommandBlocker(404, "Cannot find camera by name");
            }
            return reason == CommandBlocker.NoBlockers;
        }

        public void Execute(IBlackBoard commandBoard)
        {
            GameObject.Find("Cameras/" + name).GetComponent<IVideoRecorder>().BeginRecording();
        }

        public void UpdateData(IBlackBoard commandBoard)
        {
        }
    }
}
