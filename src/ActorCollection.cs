/*
 * Keeps an ordered list of actors in step with the serializable list of their entities, so that
 * each index in one list matches the same index in the other. The same actors are also indexed by
 * entity id and by exact runtime type. Insert and RemoveAt are where all four structures change
 * together, and Add, Remove and RemoveIfContains go through them. The Get overloads read from
 * whichever index fits the query.
 */
using System;
using System.Collections.Generic;

public abstract class ActorCollection<T, E> : DrateLix.Object
    where T : Actor
    where E : Actor.ActorEntity
{
    [System.Serializable]
    public class ActorCollectionEntity : GlobalEntity
    {
        public List<E> entities = new List<E>();
    }
    public ActorCollectionEntity entity;

    protected List<T> m_objects = new List<T>();
    public List<T> objects
    {
        get { return m_objects; }
        set { m_objects = value; }
    }

    protected Dictionary<ulong, T> m_objectsById = new Dictionary<ulong, T>();
    /// <summary>
    /// Keyed by the exact runtime type from GetType, so a lookup for a base type does not return
    /// instances of derived types.
    /// </summary>
    protected Dictionary<Type, List<T>> m_objectsByType = new Dictionary<Type, List<T>>();

    public ActorCollection(ActorCollectionEntity entity)
    {
        this.entity = entity;
    }

    /// <summary>
    /// Returns the live per-type list for obj, creating and registering an empty one on first use
    /// so callers can add to it directly.
    /// </summary>
    protected List<T> GetObjectByTypeList(T obj)
    {
        List<T> list;
        if (!m_objectsByType.TryGetValue(obj.GetType(), out list))
        {
            list = new List<T>();
            m_objectsByType.Add(obj.GetType(), list);
        }
        return list;
    }

    public virtual void Add(T obj)
    {
        Insert(obj, m_objects.Count);
    }

    public virtual void Insert(T obj, int index)
    {
        m_objects.Insert(index, obj);
        // The cast to E throws InvalidCastException if the actor's entity is not of the
        // collection's entity type. Ids must be unique because Dictionary.Add throws on a
        // duplicate key.
        entity.entities.Insert(index, (E)obj.entity);
        m_objectsById.Add(obj.entity.id, obj);

        List<T> objectsListTyped = GetObjectByTypeList(obj);
        objectsListTyped.Add(obj);
    }

    public virtual void Remove(T obj)
    {
        // IndexOf gives -1 for an actor not in the list, and RemoveAt(-1) then throws
        // ArgumentOutOfRangeException; RemoveIfContains checks membership first.
        int index = m_objects.IndexOf(obj);
        RemoveAt(index);
    }

    public virtual void RemoveAt(int index)
    {
        T obj = m_objects[index];
        m_objects.RemoveAt(index);
        entity.entities.RemoveAt(index);
        m_objectsById.Remove(obj.entity.id);

        List<T> objectsListTyped = GetObjectByTypeList(obj);
        objectsListTyped.Remove(obj);
    }

    public virtual void Clear()
    {
        m_objects.Clear();
        entity.entities.Clear();
        m_objectsById.Clear();
        m_objectsByType.Clear();
    }

    public virtual bool Contains(T obj)
    {
        return m_objects.Contains(obj);
    }

    public virtual bool RemoveIfContains(T obj)
    {
        if (Contains(obj))
        {
            Remove(obj);
            return true;
        }

        return false;
    }

    public virtual T Get(ulong entityId)
    {
        // Throws KeyNotFoundException for an unknown id; the generic overloads also throw
        // InvalidCastException when the stored actor is not a TType.
        return m_objectsById[entityId];
    }

    public virtual TType Get<TType>(ulong entityId)
        where TType : T
    {
        return (TType)m_objectsById[entityId];
    }

    public virtual T Get(E entity)
    {
        return m_objectsById[entity.id];
    }

    public virtual TType Get<TType>(E entity)
        where TType : T
    {
        return (TType)m_objectsById[entity.id];
    }

    public virtual List<T> Get(List<ulong> ids)
    {
        List<T> categories = new List<T>(ids.Count);

        foreach (ulong id in ids)
        {
            categories.Add(Get(id));
        }

        return categories;
    }

    public virtual List<T> Get(Type type)
    {
        List<T> categories;
        // Returns the stored list itself, so changes made by the caller alter the type index; an
        // unknown type gets a fresh empty list that is not stored.
        if (m_objectsByType.TryGetValue(type, out categories))
        {
            return categories;
        }
        else
        {
            return new List<T>();
        }
    }

    public virtual List<T> Get<TType>()
        where TType : T
    {
        var type = typeof(TType);
        return Get(type);
    }

    public virtual List<T> Get(List<Type> types)
    {
        var result = new List<T>();

        // Results are joined in the order of types, and a type listed twice adds its actors twice.
        foreach (var type in types)
        {
            List<T> categories = Get(type);
            result.AddRange(categories);
        }

        return result;
    }

    public virtual List<T> Get(List<E> entities)
    {
        List<T> categories = new List<T>(entities.Count);

        foreach (E entity in entities)
        {
            categories.Add(Get(entity));
        }

        return categories;
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        Clear();
    }
}
