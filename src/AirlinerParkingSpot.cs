/*
 * Marks one spot beside an airliner for a service vehicle type, with a road for reaching it and a
 * saved entity that holds its reserved state.
 */
using System;
using DrateLix.Structures;
using TrafficSystem;
using DrateLix.Utilities;
using UnityEngine;

public class AirlinerParkingSpot : SpotActor {
    /// <summary>
    /// Powers of two, so EnumFlag can combine them. The spot lookup keys on the exact value, so a
    /// combined value forms its own group.
    /// </summary>
    public enum Type {
        Trap = 1 << 0,
        BeltLoader = 1 << 1,
        Catering = 1 << 2,
        FuelTruck = 1 << 3,
        Tug = 1 << 4,
        Bus = 1 << 5,
        RampAgents = 1 << 6,
        WaterTruck = 1 << 7,
        WasteTruck = 1 << 8,
        CleaningTruck = 1 << 9
    }

    [EnumFlag]
    public AirlinerParkingSpot.Type type;
    public TrafficSystem.Road road => m_road.road;

    [HideInInspector]
    public AirlinerParkingSpotEntity entity;
    
    [SerializeField]
    private TrafficSystemRoad m_road;

    [Serializable]
    public class AirlinerParkingSpotEntity : GlobalEntity
    {
        public bool reserved;
    }
}
