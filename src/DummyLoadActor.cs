/*
 * Acts as a load actor that holds game objects in a list used as a stack. Loading moves an object
 * to this transform's position plus an offset and pushes it, and unloading pops the most recent
 * one. No load or unload actions are produced. The contents and unload target are saved as actor
 * ids, and they are restored by looking those ids up again when loading finishes.
 */
using DrateLix.Game.Actions;
using DrateLix.Game.Staff;
using DrateLix.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class DummyLoadActor : MonoBehaviour, ILoadActor, ISavable
{
    public Component actor => this;

    public ILoadActor unloadTarget { get; set; }

    private List<GameObject> m_container = new List<GameObject>();
    [SerializeField] Vector3 m_positionOffset;



    public DrateLix.Game.Actions.Action GetLoadActorAction(GameObject actorGameObject)
    {
        return null;
    }

    public DrateLix.Game.Actions.Action GetUnloadActorAction(GameObject actorGameObject)
    {
        return null;
    }

    public GameObject UnloadActor(FacilityWithSlots toFacility)
    {
        // Last in, first out; the target facility is ignored, and an empty container makes Last
        // throw.
        var back = m_container.Last();
        m_container.RemoveAt(m_container.Count - 1);
        return back;
    }
    public void Clear()
    {
        m_container.Clear();
    }
    public void LoadActor(GameObject gameObject)
    {
        gameObject.transform.position = transform.position + m_positionOffset;
        m_container.Add(gameObject);
    }


    #region ISavable
    [Serializable]
    public class SavedEntity : GlobalEntity
    {
        public List<ulong> container;
        public ulong unloadTargetId;

        public SavedEntity(DummyLoadActor target)
        {
            // Destroyed entries are dropped, and every remaining object must carry an Actor
            // component.
            container = target.m_container.Where(x => x != null).Select(x => x.GetComponent<Actor>().id).ToList();
            // The target is saved only when it is an Actor; otherwise unloadTargetId keeps its
            // default value, which Apply passes to IsValidId.
            if (target.unloadTarget != null &&
                target.unloadTarget.actor is Actor actor)
            {
                unloadTargetId = actor.id;
            }
        }

        public void Apply(DummyLoadActor target)
        {
            // Replaces the whole list, so anything loaded before the restore is discarded.
            target.m_container = container.ConvertAll((x) => ActorsManager.Get(x).gameObject);
            if (IsValidId(unloadTargetId))
            {
                target.unloadTarget = ActorsManager.Get(unloadTargetId) as ILoadActor;
            }
        }
    }

    public string savableName => nameof(DummyLoadActor);
    public ISavableBehaviorPolicy behaviorPolicy => ISavableBehaviorPolicy.Default;

    public void Create()
    {
    }

    public GlobalEntity Save()
    {
        return new SavedEntity(this);
    }

    public void Load(GlobalEntity savedEntity)
    {
    }

    public void Loaded(GlobalEntity savedEntity)
    {
        (savedEntity as SavedEntity).Apply(this);
    }
    #endregion
}
