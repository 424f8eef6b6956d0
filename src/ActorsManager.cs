/*
 * A static registry of live actors keyed by entity id, filled by Actor.Init and emptied by
 * Actor.PrepareToDestroy. Dictionary.Add throws on a duplicate id. Every Get overload throws
 * KeyNotFoundException for an unknown id, and the TryGet overloads return false instead.
 */
using System.Collections.Generic;

public static class ActorsManager
{
    public static Dictionary<ulong, Actor> m_actorsById = new Dictionary<ulong, Actor>();

    public static void Add(Actor actor)
    {
        m_actorsById.Add(actor.entity.id, actor);
    }

    public static void Remove(Actor actor)
    {
        m_actorsById.Remove(actor.entity.id);
    }

    public static Actor Get(Actor.ActorEntity entity)
    {
        return m_actorsById[entity.id];
    }

    public static bool TryGet(ulong entityId, out Actor actor)
    {
        return m_actorsById.TryGetValue(entityId, out actor);
    }

    public static bool TryGet<T>(ulong entityId, out T result) where T : Actor
    {
        result = null;
        // Returns false both when the id is absent and when the actor is not a T.
        if (m_actorsById.TryGetValue(entityId, out var actor))
        {
            result = actor as T;
        }

        return result != null;
    }

    public static Actor Get(ulong entityId)
    {
        return m_actorsById[entityId];
    }

    public static T Get<T>(ulong entityId) where T : Actor
    {
        return (T)m_actorsById[entityId];
    }

    public static List<T> Get<T, TEntity>(List<TEntity> entities) where T : Actor where TEntity : Actor.ActorEntity
    {
        var result = new List<T>();
        foreach (var entity in entities)
        {
            // Uses as, so an actor of the wrong type becomes a null entry instead of throwing. The
            // ids overload below uses a cast that does throw.
            result.Add(m_actorsById[entity.id] as T);
        }

        return result;
    }

    public static List<Actor> Get(List<Actor.ActorEntity> entities)
    {
        return Get<Actor, Actor.ActorEntity>(entities);
    }

    public static List<T> Get<T>(List<ulong> ids) where T : Actor
    {
        var result = new List<T>();
        foreach (var id in ids)
        {
            result.Add((T)m_actorsById[id]);
        }

        return result;
    }

    public static List<Actor> Get(List<ulong> ids)
    {
        return Get<Actor>(ids);
    }

    public static void Clear()
    {
        m_actorsById.Clear();
    }

    public static void PrepareToLoad()
    {
        foreach (var actor in m_actorsById.Values)
        {
            // Unity's overloaded null check skips actors that were already destroyed. Each
            // remaining actor is detached from its parent before the registry is emptied.
            if (actor != null)
            {
                actor.transform.SetParent(null);
            }
        }
        m_actorsById.Clear();
    }
}
