/*
 * Contract for an object that carries another actor: it loads a GameObject, unloads it into a
 * facility, and builds Actions for both steps.
 */
using DrateLix.Game.Actions;
using UnityEngine;

namespace DrateLix.Game.Staff
{
    public interface ILoadActor
    {
        Component actor { get; }

        ILoadActor unloadTarget { get; set; }

        void LoadActor(GameObject gameObject);

        GameObject UnloadActor(FacilityWithSlots toFacility);

        Action GetLoadActorAction(GameObject actorGameObject);

        Action GetUnloadActorAction(GameObject actorGameObject);
    }
}
