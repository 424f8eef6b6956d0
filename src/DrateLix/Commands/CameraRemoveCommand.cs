/*
 * Removes a named camera through the CameraManager. It is blocked when the manager has no camera
 * by that name; unlike activation, "Main Camera" gets no exception.
 */
using DrateLix.Utilities;
using UnityEngine;

namespace DrateLix.Commands
{
    [System.Serializable]
    public class CameraRemoveCommand : ICommand
    {
        string name;
        public CameraRemoveCommand(string name)
        {
            this.name = name;
        }

        public bool CanBeDone(IBlackBoard commandBoard, out CommandBlocker reason)
        {
            reason = CommandBlocker.NoBlockers;
            if (DependencyResolver.Get<CameraManager>().HasCamera(name) == false)
            {
                reason = new CommandBlocker(404, "Cannot find camera by name");
            }
            return reason == CommandBlocker.NoBlockers;
        }

        public void Execute(IBlackBoard commandBoard)
        {
            DependencyResolver.Get<CameraManager>().RemoveCamera(name);
        }

        public void UpdateData(IBlackBoard commandBoard)
        {
        }
    }
}
