/*
 * Creates a named camera in the CameraManager from a stored CameraMovementEntity. CanBeDone blocks
 * when a camera with that name already exists, so names stay unique as long as creation goes
 * through this check.
 */
using DrateLix.Utilities;
using UnityEngine;

namespace DrateLix.Commands
{
    [System.Serializable]
    public class CameraCreateCommand : ICommand
    {
        string name;
        CameraMovement.CameraMovementEntity cameraEntity;
        public CameraCreateCommand(CameraMovement.CameraMovementEntity cameraEntityCopy, string name)
        {
            this.cameraEntity = cameraEntityCopy;
            this.name = name;
        }

        public bool CanBeDone(IBlackBoard commandBoard, out CommandBlocker reason)
        {
            reason = CommandBlocker.NoBlockers;
            if (DependencyResolver.Get<CameraManager>().HasCamera(name))
            {
                reason = new CommandBlocker(409, "camera with this name already exists");
            }
            return reason == CommandBlocker.NoBlockers;
        }

        public void Execute(IBlackBoard commandBoard)
        {
            DependencyResolver.Get<CameraManager>().CreateCamera(name, cameraEntity);
        }

        public void UpdateData(IBlackBoard commandBoard)
        {
        }
    }
}
