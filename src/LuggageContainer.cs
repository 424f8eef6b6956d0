/*
 * Container actor that holds luggage. Its entity stores item ids and a load counter against
 * maxLoad for saving, while m_luggage keeps the matching objects. SetupFromSave rebuilds that list
 * from the saved ids.
 */
using System;
using System.Collections.Generic;
using DrateLix;
using DrateLix.Utilities;

public class LuggageContainer : Actor
{
    /// <summary>
    /// Runtime objects in the order they were added, mirroring entity.luggage.
    /// </summary>
    private List<TransferableObject> m_luggage = new List<TransferableObject>();

    [Serializable]
    public class LuggageContainerEntity : ActorEntity
    {
        public List<ulong> luggage = new List<ulong>();
        public ulong cargoId;
        public string prefabName;
        public int load;
        public int maxLoad;

        /// <summary>
        /// Default capacity is 20 items; load counts items, not space.
        /// </summary>
        public LuggageContainerEntity (ulong cargoId, int maxLoad = 20)
        {
            this.cargoId = cargoId;
            load = 0;
            this.maxLoad = maxLoad;
            prefabName = "Prefabs/Airfield/Staff/TugDollies/container2";
        }
    }

    public new LuggageContainerEntity entity
    {
        get => GetEntity<LuggageContainerEntity>();
        set => m_entity = value;
    }

    protected override void PrepareToDestroy ()
    {
        base.PrepareToDestroy();
    }
    public void AddLuggage (TransferableObject transferableObject)
    {
        // Each item sits at the container's origin.
        transferableObject.transform.SetParent(transform, false);
        transferableObject.transform.localPosition = UnityEngine.Vector3.zero;
        entity.luggage.Add(transferableObject.entity.id);
        m_luggage.Add(transferableObject);
        entity.load++;

    }
    public void RemoveLuggage (TransferableObject transferableObject)
    {
        entity.luggage.Remove(transferableObject.entity.id);

        entity.load--;

        m_luggage.Remove(transferableObject);
    }

    protected override void SetupFromSave ()
    {
        base.SetupFromSave();

        // Rebuilds the object list from the saved ids, in saved order.
        foreach (var luggageId in entity.luggage)
        {
            TransferableObject transferableObject = ActorsManager.Get<TransferableObject>(luggageId);
            transferableObject.transform.SetParent(transform, false);

            m_luggage.Add(transferableObject);
        }
    }

    public bool isFull ()
    {
        // Full when the counts are equal, so 20 of 20 is full.
        return entity.load >= entity.maxLoad;
    }
    public bool IsEmpty ()
    {
        return entity.load == 0;
    }
    public TransferableObject GetLuggage (int index)
    {
        // The index follows the order in which items were added.
        return m_luggage[index];
    }
}
