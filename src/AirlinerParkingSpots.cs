/*
 * Indexes a parking area's child spots by type and by entity id, and hands out spot indices
 * through reservations. Setup pairs child spots with saved spot entities by order and creates
 * entities for new or extra spots. Bus spots are virtual: they exist only in the saved entity, are
 * created on demand at positions from GetBusPosition, and are addressed by list index. An index
 * returned by Reserve2 is valid only with the same type in the release and position queries.
 */
using System;
using System.Collections.Generic;
using DrateLix.Game.Staff;
using DrateLix.Structures;
using DrateLix.Time;
using TrafficSystem;
using UnityEngine;

public class AirlinerParkingSpots : GameComponent {
    [HideInInspector]
    public AirlinerParkingSpotsEntity entity;

    /// <summary>
    /// Must be assigned before Reserve2 needs a new bus spot; it receives the new spot's index.
    /// </summary>
    public Func<int, UnityEngine.Vector3> GetBusPosition;
    
    private Dictionary<AirlinerParkingSpot.Type, List<AirlinerParkingSpot>> m_spotsByType = new Dictionary<AirlinerParkingSpot.Type, List<AirlinerParkingSpot>>();
    private Dictionary<ulong, AirlinerParkingSpot> m_spotsByEntityId = new Dictionary<ulong, AirlinerParkingSpot>();

    public void SetupAsNew(AirlinerParkingSpotsEntity entity) {
        this.entity = entity;
        Setup(true);
    }

    public void LoadFromSave(AirlinerParkingSpotsEntity entity) {
        this.entity = entity;
        Setup(false);
    }

    private void Setup(bool isNew) {
        AirlinerParkingSpot[] spots = GetComponentsInChildren<AirlinerParkingSpot>();
        // Only the case of fewer child spots than saved entities is logged. Entities beyond the
        // child count stay in the list and pair with no spot.
        if (!isNew) {
            if (spots.Length < entity.spotsEntities.Count)
                Debug.LogError("AirlinerParking spots inconsistency.");
        }

        for (int i = 0; i < spots.Length; ++i) {
            AirlinerParkingSpot spot = spots[i];

            // Pairing follows GetComponentsInChildren order, so saved state relies on the child
            // order staying the same.
            if (isNew || entity.spotsEntities.Count <= i) {
                spot.entity = new AirlinerParkingSpot.AirlinerParkingSpotEntity();
                entity.spotsEntities.Add(spot.entity);
            }
            else {
                spot.entity = entity.spotsEntities[i];
            }

            // Dictionary.Add throws if two spots share an entity id.
            m_spotsByEntityId.Add(spot.entity.id, spot);
            List<AirlinerParkingSpot> typeSpots;
            if (!m_spotsByType.TryGetValue(spot.type, out typeSpots)) {
                typeSpots = new List<AirlinerParkingSpot>();
                m_spotsByType.Add(spot.type, typeSpots);
            }

            typeSpots.Add(spot);
        }
    }

    public int GetCountFor(AirlinerParkingSpot.Type type)
    {
        // Bus always reports 4, however many virtual bus spots exist.
        if (type == AirlinerParkingSpot.Type.Bus)
            return 4;

        List<AirlinerParkingSpot> spots;
        if (!m_spotsByType.TryGetValue(type, out spots)) {
            Debug.LogWarning(string.Format("No spots for type {0}", type));
            return 0;
        }
        return spots.Count;
    }

    [Obsolete]
    public AirlinerParkingSpot Get(ulong spotEntityId, AirlinerParkingSpot.Type type) {
        // The type is ignored; the lookup uses the entity id alone and throws on an unknown id.
        return m_spotsByEntityId[spotEntityId];
    }

    [Obsolete]
    public AirlinerParkingSpot Reserve(AirlinerParkingSpot.Type type) {
        AirlinerParkingSpot spot = null;
        // Returns null for Bus or when every spot of the type is reserved. A type with no spots
        // throws KeyNotFoundException.
        if (type != AirlinerParkingSpot.Type.Bus) {
            var spots = m_spotsByType[type];
            for (int i = 0; i < spots.Count; ++i) {
                var currSpot = spots[i];
                if (currSpot.entity.reserved)
                    continue;
                currSpot.entity.reserved = true;
                spot = currSpot;
                break;
            }
        }

        return spot;
    }

    [Obsolete]
    public void Release(AirlinerParkingSpot spot) {
        spot.entity.reserved = false;
    }

    public int Reserve2(AirlinerParkingSpot.Type type)
    {
        var spotIndex = -1;
        // For Bus, reuses the first unreserved virtual spot, or else appends a new one at
        // GetBusPosition(count). For example, with two reserved bus spots, the new spot is made at
        // GetBusPosition(2) and index 2 is returned.
        if (type == AirlinerParkingSpot.Type.Bus)
        {
            BusVirtualSpot busSpot = null;
            var busSpots = entity.busSpots;
            for (var i = 0; i < busSpots.Count; i++)
            {
                var currSpot = busSpots[i];
                if (currSpot.reserved)
                    continue;
                spotIndex = i;
                busSpot = currSpot;
                break;
            }
            if (busSpot == null)
            {
                busSpot = new BusVirtualSpot(GetBusPosition(busSpots.Count));
                entity.busSpots.Add(busSpot);
                // busSpots is the same list as entity.busSpots, so Count already includes the
                // added spot.
                spotIndex = busSpots.Count - 1;
            }
            busSpot.Reserve();
        }
        else
        {
            // Returns -1 when every spot of the type is reserved. A type with no spots throws
            // KeyNotFoundException.
            var spots = m_spotsByType[type];
            for (var i = 0; i < spots.Count; ++i)
            {
                var currSpot = spots[i];
                if (currSpot.entity.reserved)
                    continue;
                currSpot.entity.reserved = true;
                spotIndex = i;
                break;
            }
        }

        return spotIndex;
    }

    /// <summary>
    /// The index must come from Reserve2 with the same type. For non-bus types it indexes that
    /// type's list, not the entity list.
    /// </summary>
    public void Release2(AirlinerParkingSpot.Type type, int index)
    {
        if (type == AirlinerParkingSpot.Type.Bus)
            entity.busSpots[index].Release();
        else
            m_spotsByType[type][index].entity.reserved = false;
    }

    public Vector3 GetPosition(AirlinerParkingSpot.Type type, int index)
    {
        if (type == AirlinerParkingSpot.Type.Bus)
            return (Vector3)entity.busSpots[index].position;
        return m_spotsByType[type][index].transform.position;
    }

    public Quaternion GetRotation(AirlinerParkingSpot.Type type, int index)
    {
        // Virtual bus spots have no rotation, lane or road, so bus queries return identity, an
        // invalid lane id and null.
        if (type == AirlinerParkingSpot.Type.Bus)
            return Quaternion.identity;
        return m_spotsByType[type][index].transform.rotation;
    }

    public Lane.LaneId GetLaneId(AirlinerParkingSpot.Type type, int index)
    {
        if (type == AirlinerParkingSpot.Type.Bus)
            return Lane.LaneId.InvalidLane();
        return m_spotsByType[type][index].road.LaneWithRoadDirection().GetLaneId();
    }

    public Road GetSpotRoad(AirlinerParkingSpot.Type type, int index)
    {
        if (type == AirlinerParkingSpot.Type.Bus)
            return null;
        return m_spotsByType[type][index].road;
    }

    public void Load() {}

    public void ResetBusStops()
    {
        // Drops every virtual bus spot, reserved ones included, so indices handed out earlier no
        // longer refer to them.
        entity.busSpots.Clear();
    }

    [Serializable]
    public class AirlinerParkingSpotsEntity : GlobalEntity {
        public List<BusVirtualSpot> busSpots = new List<BusVirtualSpot>();
        public List<AirlinerParkingSpot.AirlinerParkingSpotEntity> spotsEntities = new List<AirlinerParkingSpot.AirlinerParkingSpotEntity>();
    }
}
