// The player's scene data for inbound passengers: what their way from the airliner through the gate and out needs.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

public static partial class SceneBuilders
{
    private static readonly Dictionary<string, Func<GameObject, object>> s_inboundSceneData = new Dictionary<string, Func<GameObject, object>>
    {
        // A bus's one door, on its right: people come to it from either side, get in at its centre and get out to its
        // right. Its nodes are its route's, which the bus scans where it stands.
        ["AirfieldBus.m_doors"] = owner => new List<BusDoor> { BusDoor(owner) },
    };

    private static readonly (string, Type[])[] s_inboundPrefabs =
    {
    };

    private static BusDoor BusDoor(GameObject owner)
    {
        var bus = owner.GetComponent<DrateLix.Game.Staff.AirfieldBus>();
        bus.route = bus.route ?? SceneObject<Pathfinding.RouteBus>(owner);
        var door = SceneObject<BusDoor>(bus.route.gameObject);
        door.leftEntry = Node(door.gameObject, new Vector3(-2, 0, 0), Pathfinding.PathNode.Type.Regular);
        door.center = Node(door.gameObject, new Vector3(0.5f, 0, 0), Pathfinding.PathNode.Type.Regular);
        door.rightEntry = Node(door.gameObject, new Vector3(2, 0, 0), Pathfinding.PathNode.Type.Regular);
        SetField(door.leftEntry, "m_nearestPathNodes", new List<Pathfinding.PathNodeActor> { door.center });
        SetField(door.center, "m_nearestPathNodes", new List<Pathfinding.PathNodeActor> { door.leftEntry, door.rightEntry });
        SetField(door.rightEntry, "m_nearestPathNodes", new List<Pathfinding.PathNodeActor> { door.center });
        return door;
    }

    /// <summary>Sets up this part's prefabs once their components are wired.</summary>
    private static void SetupInboundPrefabs()
    {
        // A gate's bus leaves its parking on the gate's own lane for a stand too (to fetch arriving passengers): a
        // junction at the lane's inner end turns it round.
        var gate = Resources.Load<GameObject>("Prefabs/CheckPoints/Gate");
        var slots = (TrafficSlotsContainer.TrafficSlot.Data)typeof(TrafficSlotsContainer).GetField("m_slotsData", BindingFlags.Instance | BindingFlags.NonPublic)
            .GetValue(gate.GetComponent<DrateLix.Game.Buildings.CheckPointGate>().facility.slotsContainer);
        gate.GetComponent<TrafficController>().AddObject(slots.slots[0].inOutRoad.roadPoints[1].gameObject.AddComponent<TrafficSystem.TrafficSystemJunction>());
        // Off the bus, passengers walk into the gate's facility between its load actor's two points: the gate's own
        // check point route joins them.
        var loadActor = gate.GetComponent<PAXLoadActorCheckPoint>();
        var entry = (Pathfinding.PathNodeActor)typeof(PAXLoadActorCheckPoint).GetField("m_entryPoint", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(loadActor);
        var spawn = (Pathfinding.PathNodeActor)typeof(PAXLoadActorCheckPoint).GetField("m_spawnPoint", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(loadActor);
        var route = SceneObject<RouteCheckPoint>(gate);
        entry.transform.SetParent(route.transform, false);
        spawn.transform.SetParent(route.transform, false);
        SetField(entry, "m_nearestPathNodes", new List<Pathfinding.PathNodeActor> { spawn });
        SetField(spawn, "m_nearestPathNodes", new List<Pathfinding.PathNodeActor> { entry });

        // An entrance's city buses stop on its own lane (as a storage's supplier trucks do), reached from the staff
        // road at its front; the entrance itself lets its passengers out to them.
        var entrance = Resources.Load<GameObject>("Prefabs/CheckPoints/Entrance");
        var entranceFacility = entrance.GetComponent<DrateLix.Game.Buildings.Entrance>().outboundFacility;
        SetField(entranceFacility, "m_roadNetworkAgent", StaffConnection(entrance));
        SetField(entranceFacility, "m_useSlotsContainer", true);
        SetField(entranceFacility, "m_slotsContainer", SupplySlots(entrance));
        SetField(entranceFacility, "m_loadActor", entrance.GetComponent<DrateLix.Game.Buildings.Entrance>());
    }
}
