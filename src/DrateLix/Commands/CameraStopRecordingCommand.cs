/*
 * Stops video recording on a camera found by name under the "Cameras" object. CanBeDone blocks
 * with code 404 when no such object exists, and Execute calls EndRecording on that object's
 * IVideoRecorder component.
 */
using DrateLix.Utilities;
using UnityEngine;

namespace DrateLix.Commands
{
	[System.Serializable]
	public class CameraStopRecordingCommand : ICommand
	{
		private string name;

		public CameraStopRecordingCommand(string name)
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
			GameObject.Find("Cameras/" + name).GetComponent<IVideoRecorder>().EndRecording();
		}

		public void UpdateData(IBlackBoard commandBoard) { }
	}

}
