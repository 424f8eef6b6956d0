/*
 * Base type for a loading slot that a vehicle can occupy, holding the busy flag, the occupant's
 * entity id (0 meaning none) and an optional JobPart. Subclasses supply the entry and exit
 * actions. The data property packs these three values into a struct for saving and unpacks them on
 * load, and the occupying actor is looked up by id on demand and cached.
 */
using System;
using DrateLix;
using DrateLix.Attributes;
using DrateLix.Game;
using DrateLix.Game.Actions;
using DrateLix.Game.Staff;
using UnityEngine;
using UnityEngine.AI;
using Action = DrateLix.Game.Actions.Action;

[Serializable]
public abstract class BaseSlot
{
    [Serializable]
    public struct Data
    {
        public bool busy;
        public ulong occupiedBy;
        public JobPart jobPart;
    }

    [ShowOnly]
    public bool busy;

    [ShowOnly]
    private ulong m_occupiedBy;
    [SerializeField]
    private Transform m_position;

    private JobPart m_jobPart;

    private Actor m_occupiedByActor;
    public abstract Action GetEntryAction(ILoadingVehicle vehicle);
    public abstract Action LoadEntryAction(ILoadingVehicle staff, GlobalEntity entity);
    public abstract Action GetExitAction(ILoadingVehicle vehicle);
    public abstract Action LoadExitAction(ILoadingVehicle staff, GlobalEntity entity);

    public Data data
    {
        // Snapshot for saving; the setter restores the fields directly without touching the actor
        // cache.
        get => new Data {busy = busy, occupiedBy = m_occupiedBy, jobPart = m_jobPart};
        set
        {
            busy = value.busy;
            m_occupiedBy = value.occupiedBy;
            m_jobPart = value.jobPart;
        }
    }

    public virtual Vector3 position => m_position.position;
    public JobPart jobPart => m_jobPart;

    public ulong occupiedBy
    {
        get => m_occupiedBy;
        private set
        {
            // Zero means no occupant, so the cached actor is dropped.
            if (value == 0)
            {
                m_occupiedByActor = null;
            }

            m_occupiedBy = value;
        }
    }

    /// <summary>
    /// Resolves the actor lazily from the stored id the first time it is asked for while occupied.
    /// </summary>
    public Actor occupiedByActor
    {
        get
        {
            if (occupiedBy == 0) return null;

            if (m_occupiedByActor == null)
            {
                m_occupiedByActor = ActorsManager.Get(m_occupiedBy);
            }

            return m_occupiedByActor;
        }
    }

    public virtual void Occupy(JobPart jobPart)
    {
        busy = true;
        m_jobPart = jobPart;
        // The occupant id is taken from the job part's vehicle.
        occupiedBy = m_jobPart.vehicle.entityId;
    }

    /// <summary>
    /// Occupies without a job part, so jobPart reads null afterwards.
    /// </summary>
    public virtual void Occupy(ulong vehicleEntityId)
    {
        busy = true;
        m_jobPart = null;
        occupiedBy = vehicleEntityId;
    }

    public virtual void Free()
    {
        busy = false;
        occupiedBy = 0;
        m_jobPart = null;
    }
}
