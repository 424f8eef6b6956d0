/*
 * Makes a named camera active through the CameraManager. CanBeDone allows it when the manager
 * knows the name, or when the name is "Main Camera", which passes even without a registered camera
 * of that name.
 */
using DrateLix.Utilities;
using UnityEngine;

namespace DrateLix.Commands
{
    [System.Serializable]
    public class CameraActivateCommand : ICommand
    {
        string name;
        public CameraActivateCommand(string name)
        {
            this.name = name;
        }

        public bool CanBeDone(IBlackBoard commandBoard, out CommandBlocker reason)
        {
            reason = CommandBlocker.NoBlockers;
            if (DependencyResolver.Get<CameraManager>().HasCamera(name) == false && name != "Main Camera")
            {
                reason = new CommandBlocker(404, "Cannot find camera by name");
            }
            return reason == CommandBlocker.NoBlockers;
        }

        public void Execute(IBlackBoard commandBoard)
        {
            DependencyResolver.Get<CameraManager>().ActivateCamera(name);
        }

        public void UpdateData(IBlackBoard commandBoard)
        {
        }
    }
}
