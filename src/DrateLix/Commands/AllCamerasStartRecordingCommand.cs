/*
 * Starts video recording on every IVideoRecorder found under the scene object named "Cameras". It
 * can also start the CameraManager's paths, follows and cinematics, and resume time. When a
 * positive duration is given, Execute subscribes UpdateRecord to UpdateNotifier.Updated. That
 * handler counts the duration down each tick, then stops cinematics, ends all recordings and
 * unsubscribes itself.
 */
using DrateLix.Utilities;
using UnityEngine;
using DrateLix.Time;
using System;

namespace DrateLix.Commands
{
    [Serializable]
    public class AllCamerasStartRecordingCommand : ICommand
    {
        float m_secs;
        bool m_startCameraPath;
        bool m_unpause;
        /// <summary>
        /// The countdown exists only while the command runs: it is not serialized, and Execute
        /// reloads it from m_secs.
        /// </summary>
        [NonSerialized]
        private float m_secsToStop;
        public AllCamerasStartRecordingCommand(float secs = 0, bool startCameraPath = false, bool unpause = false)
        {
            m_secs = secs;
            m_unpause = unpause;
            m_startCameraPath = startCameraPath;
        }

        public bool CanBeDone(IBlackBoard commandBoard, out CommandBlocker reason)
        {
            reason = CommandBlocker.NoBlockers;
            return reason == CommandBlocker.NoBlockers;
        }

        public void Execute(IBlackBoard commandBoard)
        {
            IVideoRecorder[] recorders = GameObject.Find("Cameras").GetComponentsInChildren<IVideoRecorder>();
            foreach (IVideoRecorder rec in recorders)
            {
                rec.BeginRecording();
            }
            if (m_startCameraPath)
            {
                CameraManager cameraManager = DependencyResolver.Get<CameraManager>();
                cameraManager.StartPaths(m_secs);
                cameraManager.StartFollows(m_secs);
                cameraManager.StartCinematics();
            }

            // With a duration of zero or less, no countdown is registered, so recording continues
            // until something else stops it.
            if(m_secs > 0)
            {
                m_secsToStop = m_secs;
                UpdateNotifier.Updated += UpdateRecord;
            }
            if (m_unpause)
                TimeManager.Resume(true);
        }

        private void UpdateRecord(float dt)
        {
            // Example: with m_secs 2 and ticks of 0.5, the fourth tick brings the value to 0 and
            // triggers the stop.
            m_secsToStop -= dt;
            if (m_secsToStop <= 0)
            {
                DependencyResolver.Get<CameraManager>().StopCinematics();
                IVideoRecorder[] recorders = GameObject.Find("Cameras").GetComponentsInChildren<IVideoRecorder>();
                foreach (IVideoRecorder rec in recorders)
                {
                    rec.EndRecording();
                }
                UpdateNotifier.Updated -= UpdateRecord;
            }
        }

        public void UpdateData(IBlackBoard commandBoard)
        {
        }
    }
}
