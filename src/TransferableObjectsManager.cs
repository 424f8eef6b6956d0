/*
 * Creates, indexes, hides and destroys luggage and cargo objects, and saves their entities in
 * saveData.luggageEntity. Besides the base registry, every created object is filed in
 * m_transferableObjects under its flight id and then its type; GetTransferableObjects reads that
 * index and RemoveAllFor drops it per flight. Prefabs are loaded by name under
 * Global.LuggagePrefabPath and cached. DestroyAndRemove throws for single objects, so this class's
 * own removals call the base method directly.
 */
using UnityEngine;
using System.Collections.Generic;
using DrateLix;
using DrateLix.Utilities;
using System;
using System.Linq;
using NGDebug = UnityEngine.Debug;

public class TransferableObjectsManager : BaseActorManager<TransferableObject, TransferableObject.TransferableObjectEntity>, ITransferableObjectsProvider<TransferableObject>
{
    private Transform m_container;
    private DrateLix.Core.Random m_random;

    /// <summary>
    /// Maps flight id, then object type, to the objects created for that pair.
    /// </summary>
    private Dictionary<ulong, Dictionary<TransferableObjectType, List<TransferableObject>>> m_transferableObjects = new Dictionary<ulong, Dictionary<TransferableObjectType, List<TransferableObject>>>();
    private Dictionary<string, TransferableObject> m_prefabCache = new Dictionary<string, TransferableObject>();
    
    public TransferableObjectsManager()
    {        
        m_container = ObjectsContainer.GetLuggageContainer();
        m_random = DependencyResolver.Get<DrateLix.Core.Random>(true);
    }

    protected override void SaveEntities(SaveData saveData, List<TransferableObject.TransferableObjectEntity> entities)
    {
        saveData.luggageEntity = entities;
    }

    protected override List<TransferableObject.TransferableObjectEntity> GetSavedEntities(SaveData saveData)
    {
        return saveData.luggageEntity;
    }

    protected override TransferableObject CreateObject(TransferableObject.TransferableObjectEntity entity)
    {
        Transform luggageContainer = ObjectsContainer.GetLuggageContainer();
        // The object is instantiated under the luggage container; the entity's saved transform is
        // applied afterwards and the object is marked spawned.
        TransferableObject transferableObject = GameObject.Instantiate(GetPrefab(entity.prefabName), luggageContainer, false);
        transferableObject.entity = entity;
        transferableObject.entity.spawned = true;
        entity.ApplyToTransform(transferableObject.transform);

        Dictionary<TransferableObjectType, List<TransferableObject>> dict;
        // The per-flight and per-type lists are created on first use.
        if (! m_transferableObjects.TryGetValue(entity.flightDataId, out dict))
        {
            dict = new Dictionary<TransferableObjectType, List<TransferableObject>>();
            m_transferableObjects.Add(entity.flightDataId, dict);
        }
        
        List<TransferableObject> list;
        if (!dict.TryGetValue(entity.type, out list))
        {
            list = new List<TransferableObject>();
            dict.Add(entity.type, list);
        }
        list.Add(transferableObject);
        return transferableObject;
    }

    public override void DestroyAndRemove(TransferableObject obj, bool quiet = false)
    {
        throw new Exception("Don't remove single luggage item");
    }

    public override void SaveGame(SaveData saveData)
    {
        base.SaveGame(saveData);
    }

    protected override void Clear()
    {
        base.Clear();
        
        NGDebug.Log("transfer objects clear");
        // If clearing throws, the index is replaced with a fresh dictionary, so the manager ends
        // up empty either way.
        try
        {
            m_transferableObjects.Clear();
        }
        catch (Exception e)
        {
            Debug.LogError($"Something went wrong with clearing transferable objects manager. exception {e}");
            m_transferableObjects = new Dictionary<ulong, Dictionary<TransferableObjectType, List<TransferableObject>>>();
        }
    }

    public TransferableObject GetPrefab(string name)
    {
        var path = $"{Global.LuggagePrefabPath}{name}";
        // Whatever the loader returns is cached, including null, so a given path is loaded only
        // once.
        if (!m_prefabCache.TryGetValue(path, out TransferableObject gameObject))
        {
            gameObject = ResourceLoader.Load<TransferableObject>(path);
            m_prefabCache.Add(path, gameObject);

        }
        return gameObject;
    }

    public void CreateCargo(int count, ulong flightId, List<string> cargoPrefabs, TransferableObjectType type)
    {
        NGDebug.Log($"create cargo {flightId} : {count}");
        // Each object gets a prefab name drawn at random from cargoPrefabs, and a count of zero or
        // less creates nothing.
        for (int i = 0; i < count; ++i)
        {
            var entity = new TransferableObject.TransferableObjectEntity(m_random.ObjectFromList(cargoPrefabs), flightId, type);
            CreateAndRegister(entity);
        }
    }

    public List<TransferableObject> GetTransferableObjects(ulong flightDataId, TransferableObjectType type = TransferableObjectType.All)
    {
        // A new list is always returned, empty for an unknown flight, so callers may change it
        // without touching the index.
        List<TransferableObject> list = new List<TransferableObject>();

        Dictionary<TransferableObjectType, List<TransferableObject>> dict;
        if (m_transferableObjects.TryGetValue(flightDataId, out dict))
        {            
            // All concatenates the lists of every type for the flight.
            if (type == TransferableObjectType.All)
            {
                foreach (var p in dict)
                    list.AddRange(p.Value);
            }
            else
            {
                List<TransferableObject> objects;
                if (dict.TryGetValue(type, out objects))
                    list.AddRange(objects);
            }              
        }

        return list;
    }

    public TransferableObject GetTransferableObject(ulong transferableObjectId)
    {
        TransferableObject obj;
        TryGet(transferableObjectId, out obj);
        return obj;
    }

    public void HideLuggage(TransferableObject transferableObject, ulong flightId)
    {
        // While the flight is still indexed, the object is kept but parked far away under the
        // container; once the flight's entry is gone, the object is destroyed instead.
        if (m_transferableObjects.ContainsKey(flightId))
        {
            transferableObject.transform.position = new Vector3(-10000f, -10000f, -10000f);
            transferableObject.transform.SetParent(m_container);
        }
        else
            base.DestroyAndRemove(transferableObject);
    }

    internal void RemoveAllFor(ulong id, bool force = false)
    {
        // The copy is taken before the flight's entry is removed, so the loop still sees every
        // object.
        List<TransferableObject> objectsToRemove = GetTransferableObjects(id);    
        m_transferableObjects.Remove(id);
        NGDebug.Log($"transfer objects clear for {id}");

        for (int i = objectsToRemove.Count - 1; i >= 0; i--)
        {
            var luggage = objectsToRemove[i];
            // Destroyed Unity objects compare equal to null, so those are skipped.
            if (luggage == null)
            {
                NGDebug.LogWarning("object was already destroyed");
                continue;
            }
            Transform parent = luggage.transform.parent;
            // Without force, only objects under the container or without a parent are destroyed.
            // Objects parented elsewhere stay alive but are no longer indexed for the flight.
            if (force || parent == m_container || parent == null)
            {
                base.DestroyAndRemove(luggage);
            }            
        }
    }

    public TransferableObject GetOrCreateLuggage(TransferableObject.TransferableObjectEntity luggageEntity)
    {
        TransferableObject luggage;
        // m_objectsByEntityId is the base registry, and an object created here is passed
        // Show(false) before it is returned.
        if(! m_objectsByEntityId.TryGetValue(luggageEntity.id, out luggage))
        {
            luggage = CreateAndRegister(luggageEntity);
            luggage.Show(false);
        }
       
        return luggage;
    }
}
