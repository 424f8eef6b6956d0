/*
 * Records which IActorOwner owns each actor, keyed by actor id, and answers ownership lookups by
 * id.
 */
using System.Collections.Generic;
using UnityEngine;
using Geometry;

using Object = System.Object;

public class OwnershipManager
{
    public void AddActor(Actor actor, IActorOwner actorManager)
    {
        // Dictionary.Add throws if the id is already registered.
        m_actorOwnership.Add(actor.id, actorManager);
    }

    public void RemoveActor(Actor actor)
    {
        m_actorOwnership.Remove(actor.id);
    }

    public void Clear()
    {
        m_actorOwnership.Clear();
    }

    public IActorOwner GetManagerForActor(ulong actorId)
    {
        IActorOwner actorManager;
        // An unknown id logs an error and returns null, so callers must handle null.
        if (!m_actorOwnership.TryGetValue(actorId, out actorManager))
        {
            Debug.LogError("couldn't find ownership for " + actorId + " type:" + actorId.GetType());
            return null;
        }

        return actorManager;
    }

    private Dictionary<ulong, IActorOwner> m_actorOwnership = new Dictionary<ulong, IActorOwner>();
}
