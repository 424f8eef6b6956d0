/*
 * Replays a camera setup: the shared SHCamera applies a stored movement entity and then follows an
 * actor's GameObject. CanBeDone only checks that the actor exists. UpdateData and Execute both
 * pass the stored id through the blackboard's id remapping, and UpdateData writes the remapped id
 * back so that later runs use it.
 */
using Newtonsoft.Json;
using DrateLix.Commands;
using DrateLix.Game;
using DrateLix.Utilities;
using System;
using UnityEngine;



[Serializable]
public class AnchorCameraCommand : ICommand
{
    ulong m_actorId;
    CameraMovement.CameraMovementEntity m_movement;

    public AnchorCameraCommand(ulong actorId, CameraMovement.CameraMovementEntity movement)
    {
        this.m_actorId = actorId;
        this.m_movement = movement;
    }

    public bool CanBeDone(IBlackBoard commandBoard, out CommandBlocker reason)
    {
        var actor = ActorsManager.Get(m_actorId);
        reason = CommandBlocker.NoBlockers;
        return actor != null;
    }
    

    public void Execute(IBlackBoard commandBoard)
    {
        var actor = ActorsManager.Get(commandBoard.GetUpdatedEntityId(m_actorId)).gameObject;
        var shCamera = DependencyResolver.Get<SHCamera>();

        shCamera.ApplyEntity(m_movement);

        shCamera.Follow(actor);
    }

    public void UpdateData(IBlackBoard commandBoard)
    {
        m_actorId = commandBoard.GetUpdatedEntityId(this.m_actorId);
    }
}
