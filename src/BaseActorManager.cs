/*
 * Keeps the actors built from saved entities in three indexes: an ordered list, a map by entity id
 * and a map by exact runtime class. CreateAndRegister gets the actor from the subclass's
 * CreateObject, broadcasts "InitBroadCast" to its GameObject hierarchy, then adds it to every
 * index and registers this manager as its owner with the OwnershipManager. DestroyAndRemove takes
 * the actor out of the indexes before destroying its GameObject. For saving, each actor first
 * prepares its entity and the subclass writes the list. Loading runs in order: PrepareToLoadGame
 * destroys and clears everything, LoadGame rebuilds actors from the saved entities, and Loaded
 * broadcasts "InitAfterLoadingBroadCast" once all of them exist.
 */
using Newtonsoft.Json;
using DrateLix;
using DrateLix.Commands;
using DrateLix.Console;
using DrateLix.Core;
using DrateLix.Utilities;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using UnityEngine;

/// <summary>
/// Creates, holds and destroys objects of specific type
/// </summary>
public abstract class BaseActorManager<T, TEntity> : IActorOwner, ISaveData
    where T : Actor
    where TEntity : Actor.ActorEntity
{
    /// <summary>
    /// Kept in insertion order, with removals closing the gap, so SaveGame writes the entities in
    /// the order the actors were added.
    /// </summary>
    protected List<T> m_objects = new List<T>();
    /// <summary>
    /// Dictionary.Add throws on a repeated id, so two actors whose entities share an id cannot both
    /// be registered.
    /// </summary>
    protected Dictionary<ulong, T> m_objectsByEntityId = new Dictionary<ulong, T>();
    /// <summary>
    /// Keyed by GetType(), the exact class only, so a lookup by a base class or interface finds
    /// nothing unless actors of exactly that class exist.
    /// </summary>
    protected Dictionary<Type, List<T>> m_objectsBySystemType = new Dictionary<Type, List<T>>();
    private OwnershipManager m_ownershipManager;

    public List<T> objects { get { return m_objects; } }
    public Dictionary<ulong, T> objectsById { get { return m_objectsByEntityId; } }

    protected BaseActorManager()
    {
        // Resolved once in the constructor, so every actor this manager adds is reported to the
        // same OwnershipManager.
        m_ownershipManager = DependencyResolver.Get<OwnershipManager>(true);
    }

    public virtual T CreateAndRegister(TEntity entity)
    {
        var actor = CreateObject(entity);
        // The broadcast happens before AddToList, so receivers run while the actor cannot yet be
        // found by id here; DontRequireReceiver keeps it from failing when no component handles
        // the message.
        actor.gameObject.BroadcastMessage("InitBroadCast", UnityEngine.SendMessageOptions.DontRequireReceiver);
        AddToList(actor);
        return actor;
    }

    public void RemoveActor(Actor actor)
    {
        // Entry point for callers that hold only the base Actor type; the as-cast narrows it to
        // this manager's T.
        DestroyAndRemove(actor as T);
    }
    
    protected abstract T CreateObject(TEntity entity);

    public virtual void DestroyAndRemove(T obj, bool quiet = false)
    {
        // The indexes are cleared first, so id and type lookups stop returning the actor even
        // though Unity only destroys the GameObject at the end of the frame.
        RemoveFromList(obj);
        Destroy(obj);
    }

    protected virtual void AddToList(T obj)
    {
        m_objects.Add(obj);
        m_objectsByEntityId.Add(obj.entity.id, obj);

        // A type bucket is created the first time an actor of that exact class arrives and stays
        // in place after it empties.
        if (!m_objectsBySystemType.ContainsKey(obj.GetType()))
            m_objectsBySystemType.Add(obj.GetType(), new List<T>());
        m_objectsBySystemType[obj.GetType()].Add(obj);
        m_ownershipManager.AddActor(obj, this);
    }

    protected virtual void RemoveFromList(T obj)
    {
        m_objects.Remove(obj);
        m_objectsByEntityId.Remove(obj.entity.id);
        if (m_objectsBySystemType.TryGetValue(obj.GetType(), out var typeList))
            typeList.Remove(obj);
        m_ownershipManager.RemoveActor(obj);
    }

    protected virtual void Destroy(T obj)
    {
        // A missing actor or GameObject only logs a warning and returns, so destroying something
        // already gone does not throw.
        if (obj == null)
        {
            Debug.LogWarning("object was destroyed not by it's manager probably hierachycal problem");
            return;
        }
        var go = obj.gameObject;
        if (go == null)
        {
            Debug.LogWarning("object was destroyed not by it's manager probably hierachycal problem");
            return;
        }
        DestroyGameObject(go);
    }

    void DestroyGameObject(GameObject go)
    {
        // Unity does not send messages to inactive objects, so the object is switched on for the
        // broadcast and then returned to its earlier active state before Destroy.
        var isActive = go.activeSelf;
        go.SetActive(true);
        go.BroadcastMessage("PrepareToDestroyBroadCast", UnityEngine.SendMessageOptions.DontRequireReceiver);
        go.SetActive(isActive);
        UnityEngine.Object.Destroy(go);
    }

    public virtual T Get(ulong id)
    {
        // Throws KeyNotFoundException for an unknown id; TryGet and TryGetEntity are the forms
        // that do not throw.
        return m_objectsByEntityId[id];
    }

    public virtual bool TryGet(ulong id, out T obj)
    {
        return m_objectsByEntityId.TryGetValue(id, out obj);
    }

    public virtual T TryGetEntity(ulong id)
    {
        if (m_objectsByEntityId.TryGetValue(id, out var res))
            return res;
        // T is an Actor class, so default(T) is null.
        return default(T);
    }

    public virtual TObj Get<TObj>(ulong id) where TObj : T
    {
        // The cast throws InvalidCastException when the stored actor is not a TObj.
        return (TObj)m_objectsByEntityId[id];
    }

    /// <summary>
    /// Returns null, not an empty collection, when nothing of exactly TType is registered;
    /// otherwise it returns a new read-only copy, so later changes are not reflected in it.
    /// </summary>
    public ReadOnlyCollection<TType> Get<TType>()
    {
        var type = typeof(TType);
        if (!m_objectsBySystemType.ContainsKey(type))
            return null;
        return m_objectsBySystemType[type].Cast<TType>().ToList().AsReadOnly();
    }

    public int NumberOfObjects(Type type)
    {
        if (m_objectsBySystemType.TryGetValue(type, out var lst))
            return lst.Count;
        return 0;
    }

    /// <summary>
    /// Unlike Get&lt;TType&gt;, this returns the live internal bucket, so a caller that changes it
    /// changes the index; an unknown type gives a new empty list.
    /// </summary>
    public List<T> Get(Type type)
    {
        if (m_objectsBySystemType.TryGetValue(type, out var res))
            return res;
        return new List<T>();
    }

    protected virtual void Clear()
    {
        // Each actor's GameObject is destroyed first, and the three indexes are then emptied in
        // one step, so m_objects is not modified while it is being enumerated.
        foreach (var el in m_objects)
            Destroy(el);
        m_objects.Clear();
        m_objectsByEntityId.Clear();
        m_objectsBySystemType.Clear();
    }

    public virtual void NewGame(GameSetup gameSetup)
    {
    }

    public virtual void SaveGame(SaveData saveData)
    {
        var entities = new List<TEntity>(m_objects.Count);
        foreach (var o in m_objects)
        {
            if (o == null) //can happen after error, because removing from list can be skipped
                continue;
            // Lets the actor copy its current state into its entity before that entity is
            // collected.
            o.PrepareToSave();
            // Assumes every actor's entity is a TEntity; any other entity type throws
            // InvalidCastException.
            entities.Add((TEntity)o.entity);
        }
        SaveEntities(saveData, entities);
    }

    protected abstract void SaveEntities(SaveData saveData, List<TEntity> entities);

    protected abstract List<TEntity> GetSavedEntities(SaveData saveData);

    public virtual void PrepareToLoadGame()
    {
        // Clearing first means the ids that LoadGame adds cannot collide with actors from the
        // previous game.
        Clear();
    }

    public virtual void LoadGame(SaveData saveData)
    {
        var entities = GetSavedEntities(saveData);
        foreach (var e in entities)
        {
            // Saved entities go through the same path as new actors, so InitBroadCast also fires
            // during a load.
            CreateAndRegister(e);
        }
    }

    public virtual void Loaded(SaveData saveData)
    {
        // This runs only after every actor of this manager has been created, so handlers can look
        // up other actors by id.
        foreach (var obj in m_objects)
        {
            obj.gameObject.BroadcastMessage("InitAfterLoadingBroadCast", UnityEngine.SendMessageOptions.DontRequireReceiver);
        }
    }

    public void NewGameLoaded(GameSetup gameSetup)
    {
        
    }
}
