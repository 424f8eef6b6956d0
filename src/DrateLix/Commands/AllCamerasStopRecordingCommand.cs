/*
 * Ends recording on every IVideoRecorder under the scene object named "Cameras". When asked, it
 * also stops the CameraManager's paths, follows and cinematics. CanBeDone never blocks.
 */
using DrateLix.Utilities;
using UnityEngine;

namespace DrateLix.Commands
{
    [System.Serializable]
    public class AllCamerasStopRecordingCommand : ICommand
    {
        bool m_stopCameraPath;
        public AllCamerasStopRecordingCommand(bool stopCameraPath = false)
        {
            m_stopCameraPath = stopCameraPath;
        }

        public bool CanBeDone(IBlackBoard commandBoard, out CommandBlocker reason)
        {
            reason = CommandBlocker.NoBlockers;
            return reason == CommandBlocker.NoBlockers;
        }

        public void Execute(IBlackBoard commandBoard)
        {

            // GetComponentsInChildren also searches the "Cameras" object itself, so a recorder
            // placed there is stopped too. That object has to exist in the scene.
            IVideoRecorder[] recorders = GameObject.Find("Cameras").GetComponentsInChildren<IVideoRecorder>();
            foreach (IVideoRecorder rec in recorders)
            {
                rec.EndRecording();
            }
            if (m_stopCameraPath)
            {
                CameraManager cameraManager = DependencyResolver.Get<CameraManager>();
                cameraManager.StopPaths();
                cameraManager.StopFollows();
                cameraManager.StopCinematics();

            }
        }

        public void UpdateData(IBlackBoard commandBoard)
        {
        }
    }
}
