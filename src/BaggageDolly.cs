/*
 * Keeps a dolly's luggage in one of two ways. Bulk and SmallUld dollies hold it loose on their own
 * bed, while ULD dollies hold it inside an attached LuggageContainer. Each add or remove updates
 * both the runtime list and the serializable entity, and Load rebuilds the runtime links from that
 * entity after a save. Loose items land at random points on the DollyPlaneInfo plane, and Bulk
 * capacity is counted in OccupiedSpace.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DrateLix;
using DrateLix.Game;
using DrateLix.Utilities;
using UnityEngine;
using Random = UnityEngine.Random;

/// <summary>
/// Because of this attribute, Awake and OnDestroy also run in the editor.
/// </summary>
[ExecuteInEditMode]
public class BaggageDolly : Actor
{
    [Serializable]
    public class BaggageDollyEntity : ActorEntity
    {
        public Type type;
        /// <summary>
        /// Id of the attached container; RemoveUld resets it to 0, which Load reads as none.
        /// </summary>
        public ulong containerId;
        /// <summary>
        /// Only the Bulk checks read capacity.
        /// </summary>
        public int capacity;
        public List<TransferableObject.TransferableObjectEntity> luggageEntities = new List<TransferableObject.TransferableObjectEntity>();

        public BaggageDollyEntity (Type type)
        {
            this.type = type;
        }
    }

    public enum Type {SmallUld, ULD, Bulk}

    public Transform fromConnectionPoint;
    public Transform backConnectionPoint;
    public List<TransferableObject> luggages = new List<TransferableObject>();

    public DollyPlaneInfo planeInfo;
    internal LuggageContainer uld;

    public new BaggageDollyEntity entity
    {
        get => GetEntity<BaggageDollyEntity>();
        set => m_entity = value;
    }

    protected override void Awake ()
    {
        base.Awake();

        // AddLuggage needs this component to place loose items.
        planeInfo = GetComponent<DollyPlaneInfo>();
        if (!planeInfo)
        {
            Debug.LogError("Need configurate DollyPlaneInfo");
        }
    }

    protected override void OnDestroy ()
    {
        PrepareToDestroy();
        base.OnDestroy();
    }

    public void Load (BaggageDollyEntity entity)
    {
        this.entity = entity;

        var objects = DependencyResolver.Get<TransferableObjectsManager>();

        // A ULD dolly saved with a container gets it back, whether or not the dolly lists luggage,
        // unless one is attached already.
        if (entity.containerId != 0 && entity.type == Type.ULD && uld == null)
        {
            uld = ActorsManager.Get<LuggageContainer>(entity.containerId);
            // Parented without keeping its world position, so its local transform is applied
            // relative to the dolly.
            uld.transform.SetParent(transform, false);
        }

        for (int i = 0; i < entity.luggageEntities.Count; i++)
        {
            var luggageEntity = entity.luggageEntities[i];
            TransferableObject transferableObject = objects.Get(luggageEntity.id);
            luggages.Add(transferableObject);

            // On a ULD dolly the items go into the container, so the container must already be
            // restored above.
            if (entity.type != Type.ULD)
            {
                transferableObject.transform.SetParent(transform, false);
            }
            else
            {
                uld.AddLuggage(transferableObject);
            }
        }
    }

    public void AddUld (LuggageContainer luggageContainer, bool reposition = false)
    {
        uld = luggageContainer;
        // Parented keeping its world position, unless reposition snaps it to the fixed pose that
        // CreateULD also uses.
        uld.transform.SetParent(transform);

        if (reposition)
        {
            uld.transform.localPosition = new Vector3(-1.8f, 0, 0.475f);
            uld.transform.localRotation = Quaternion.Euler(90, -90, -90);
        }

        entity.containerId = luggageContainer.entity.id;
    }

    public void RemoveUld (Actor actor)
    {
        // The luggage lists are cleared with the container, since on ULD dollies those items sit
        // inside it.
        entity.luggageEntities.Clear();
        luggages.Clear();

        entity.containerId = 0;
        uld.transform.SetParent(null);
        uld = null;
    }

    public void AddLuggage (TransferableObject transferableObject)
    {
        luggages.Add(transferableObject);
        entity.luggageEntities.Add(transferableObject.entity);

        // A random point is drawn for every item but used only for loose placement.
        Vector3 position = planeInfo.GetRandomPosition();
        if (entity.type != Type.ULD)
        {
            transferableObject.transform.position = position;
            transferableObject.transform.SetParent(transform, true);
        }
        else
        {
            uld.AddLuggage(transferableObject);
        }

        // Both branches end by placing the item on the ground with a 90 degree turn about X.
        transferableObject.PlaceOnGround(Quaternion.Euler(90, 0, 0));
    }

    private LuggageContainer CreateULD (ulong cargoId)
    {
        // Registers a new container for the cargo id with ContainersManager, mounts it at the
        // fixed pose and records its id.
        LuggageContainer uld = DependencyResolver.Get<ContainersManager>().CreateAndRegister(new LuggageContainer.LuggageContainerEntity(cargoId));
        uld.transform.SetParent(transform);
        uld.transform.localPosition = new Vector3(-1.8f, 0, 0.475f);
        uld.transform.localRotation = Quaternion.Euler(90, -90, -90);

        this.entity.containerId = uld.entity.id;

        return uld;
    }

    public void RemoveLuggage (TransferableObject transferableObject)
    {
        luggages.Remove(transferableObject);
        entity.luggageEntities.Remove(transferableObject.entity);
        // Removed items move under the shared luggage container, keeping their world position, and
        // are hidden.
        transferableObject.transform.SetParent(ObjectsContainer.GetLuggageContainer(), true);
        transferableObject.Show(false);
    }

    public bool IsFull ()
    {
        if (entity.type == Type.Bulk)
        {
            // Full once the summed space reaches capacity: items of 3 and 4 against capacity 7
            // give 7 >= 7, so the dolly is full.
            return luggages.Sum(l => l.OccupiedSpace) >= entity.capacity;
        }
        else
        {
            return uld != null && uld.isFull();
        }
    }
    public bool IsEnoughSpaceForLuggage (int luggageOccupiedSpace)
    {
        if (entity.type == Type.Bulk)
        {
            // Fits if the total stays within capacity: 5 used plus 2 against capacity 7 gives 7 <=
            // 7, so it is true.
            return luggages.Sum(l => l.OccupiedSpace) + luggageOccupiedSpace <= entity.capacity;
        }
        else
        {
            return uld != null && uld.isFull();
        }
    }
}
