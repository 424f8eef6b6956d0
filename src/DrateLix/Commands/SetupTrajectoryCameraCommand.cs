/*
 * Commands that drive scripted cameras by name. The setup command gets or creates the camera and
 * resolves the follow and look-at actors through the blackboard. It then either binds the camera
 * to a named trajectory path under the "Trajectories" object or hands the targets to its
 * CameraFollow, and with play set it also starts the motion. The stop command stops CameraFollow
 * on an existing camera.
 */
using DrateLix.Time;
using DrateLix.Utilities;
using UnityEngine;

namespace DrateLix.Commands
{
	[System.Serializable]
	public class SetupTrajectoryCameraCommand : ICommand
	{
		ulong m_followActorId;
		ulong m_lookAtActorId;
		string m_cameraName;
		string m_trajectoryName;
		CameraMovement.CameraMovementEntity m_entity;
		bool m_isRelative;
		bool m_play;

		public SetupTrajectoryCameraCommand(string cameraName, string trajectory, ulong follow, ulong lookeAt,
			CameraMovement.CameraMovementEntity entity, bool play = false, bool isRelative = false)
		{
			m_cameraName = cameraName;
			m_trajectoryName = trajectory;
			m_followActorId = follow;
			m_lookAtActorId = lookeAt;
			m_entity = entity;
			m_play = play;
			m_isRelative = isRelative;
		}

		public bool CanBeDone(IBlackBoard commandBoard, out CommandBlocker reason)
		{
			reason = CommandBlocker.NoBlockers;
			return true;
		}

		public void Execute(IBlackBoard commandBoard)
		{
			CameraManager cameraManager = DependencyResolver.Get<CameraManager>();

			Camera tpCamera;
			if (!cameraManager.TryGetCamera(m_cameraName, out tpCamera))
			{
				// A missing camera is created from the stored movement entity, so Execute also
				// works the first time a name is used.
				tpCamera = cameraManager.CreateCamera(m_cameraName, m_entity);
			}

			ulong follow = commandBoard.GetUpdatedEntityId(m_followActorId);
			ulong lookat = commandBoard.GetUpdatedEntityId(m_lookAtActorId);

			CameraItem cameraItem = tpCamera.GetComponent<CameraItem>();
			// An id of 0 means no target and gives a null transform.
			Transform followTransform = follow != 0 ? ActorsManager.Get(follow).transform : null;
			Transform lookAtTransform = lookat != 0 ? ActorsManager.Get(lookat).transform : null;

			if (!string.IsNullOrEmpty(m_trajectoryName))
			{
				CPC_CameraPath[] camPath = GameObject.Find("Trajectories").GetComponentsInChildren<CPC_CameraPath>();

				CPC_CameraPath currentPath = null;
				// Every path is visited. A path with the trajectory name is set up for this
				// camera, and any other path still holding this camera lets go of it.
				foreach (CPC_CameraPath i in camPath)
				{
					if (i.name == m_trajectoryName)
					{
						currentPath = i;
						currentPath.SetupPath(cameraItem.camera, followTransform, lookAtTransform, m_isRelative);
					}
					else if (i.selectedCamera == cameraItem.camera)
					{
						i.selectedCamera = null;
					}
				}
				tpCamera.GetComponent<CameraFollow>().Reset();

				if (m_play)
				{
					cameraManager.ActivateCamera(m_cameraName);
					currentPath.PlayPath();
					TimeManager.Resume();
				}
			}
			else
			{
				CameraFollow cameraFollow = tpCamera.GetComponent<CameraFollow>();
				cameraFollow.Setup(followTransform, lookAtTransform);
				if (m_play)
				{
					cameraFollow.Play(100f);
				}
			}
		}

		/// <summary>
		/// Keeps the actor ids current. The camera and trajectory names need no remapping.
		/// </summary>
		public void UpdateData(IBlackBoard commandBoard)
		{
			m_followActorId = commandBoard.GetUpdatedEntityId(m_followActorId);
			m_lookAtActorId = commandBoard.GetUpdatedEntityId(m_lookAtActorId);
		}
	}
	[System.Serializable]
	public class StopTrajectoryCameraCommand : ICommand
	{
		string m_cameraName;

		public StopTrajectoryCameraCommand(string cameraName)
		{
			m_cameraName = cameraName;
		}

		public bool CanBeDone(IBlackBoard commandBoard, out CommandBlocker reason)
		{
			reason = CommandBlocker.NoBlockers;
			return true;
		}

		public void Execute(IBlackBoard commandBoard)
		{
			// An unknown camera name does nothing.
			if (DependencyResolver.Get<CameraManager>().TryGetCamera(m_cameraName, out var camera))
			{
				camera.GetComponent<CameraFollow>().Stop(true);
			}
		}

		public void UpdateData(IBlackBoard commandBoard) { }
	}
}
