// The player's scene data for inbound passengers: what their way from the airliner through the gate and out needs.
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

public static partial class SceneBuilders
{
    /// <summary>Sets up this part's prefabs once their components are wired.</summary>
    private static void SetupInboundPrefabs()
    {
        // A gate's bus leaves its parking on the gate's own lane for a stand too (to fetch arriving passengers): a
        // junction at the lane's inner end turns it round.
        var gate = Resources.Load<GameObject>("Prefabs/CheckPoints/Gate");
        var slots = (TrafficSlotsContainer.TrafficSlot.Data)typeof(TrafficSlotsContainer).GetField("m_slotsData", BindingFlags.Instance | BindingFlags.NonPublic)
            .GetValue(gate.GetComponent<DrateLix.Game.Buildings.CheckPointGate>().facility.slotsContainer);
        gate.GetComponent<TrafficController>().AddObject(slots.slots[0].inOutRoad.roadPoints[1].gameObject.AddComponent<TrafficSystem.TrafficSystemJunction>());

        // An entrance's city buses stop on its own lane (as a storage's supplier trucks do), reached from the staff
        // road at its front; the entrance itself lets its passengers out to them.
        var entrance = Resources.Load<GameObject>("Prefabs/CheckPoints/Entrance");
        var entranceFacility = entrance.GetComponent<DrateLix.Game.Buildings.Entrance>().outboundFacility;
        SetField(entranceFacility, "m_roadNetworkAgent", StaffConnection(entrance));
        SetField(entranceFacility, "m_useSlotsContainer", true);
        var container = SupplySlots(entrance);
        SetField(entranceFacility, "m_slotsContainer", container);
        // Its stop's lane into the building is the buses' entry lane: they come to its start (the stop's entry point),
        // then drive on along it to the slot (without it, they come to the lane's far end, past the slot).
        var stop = new FacilityWithSlots.TrafficSystemLane();
        SetField(stop, "m_laneSource", FacilityWithSlots.TrafficSystemLane.Source.road);
        SetField(stop, "m_source", ((TrafficSlotsContainer.TrafficSlot)container.GetSlot(0)).inOutRoad);
        SetField(container, "m_lanes", new List<FacilityWithSlots.LaneWithType> { new FacilityWithSlots.LaneWithType { type = FacilityWithSlots.LaneWithType.LaneType.entryLane, lane = stop } });
        SetField(entranceFacility, "m_loadActor", entrance.GetComponent<DrateLix.Game.Buildings.Entrance>());
    }
}
