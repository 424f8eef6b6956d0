/*
 * Applies a stored CameraMovementEntity to the SHCamera instance. CanBeDone never blocks, and the
 * entity is used as it was given at construction.
 */
using DrateLix.Utilities;
using UnityEngine;

namespace DrateLix.Commands
{
    [System.Serializable]
    public class CameraApplyEntityCommand : ICommand
    {
        CameraMovement.CameraMovementEntity cameraEntity;
        public CameraApplyEntityCommand(CameraMovement.CameraMovementEntity entity)
        {
            this.cameraEntity = entity;
        }

        public bool CanBeDone(IBlackBoard commandBoard, out CommandBlocker reason)
        {
            reason = CommandBlocker.NoBlockers;
            return reason == CommandBlocker.NoBlockers;
        }

        public void Execute(IBlackBoard commandBoard)
        {
            SHCamera.instance.ApplyEntity(cameraEntity);
        }

        public void UpdateData(IBlackBoard commandBoard)
        {
        }
    }
}
