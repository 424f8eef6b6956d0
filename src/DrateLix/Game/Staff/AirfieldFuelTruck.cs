/*
 * A carrier subtype with no behavior of its own; its nested entity only passes the prefab name and
 * settings id to the base entity.
 */
using DrateLix.Structures;
using System;
using UnityEngine;

namespace DrateLix.Game.Staff
{
    public class AirfieldFuelTruck : AirfieldUniversalCarrier
    {
        [Serializable]
        public new class AirfieldFuelTruckEntity : AirfieldUniversalCarrierEntity
        {
            public AirfieldFuelTruckEntity(string prefabName, string settingsId) : base(prefabName, settingsId)
            {
            }
        }
    }
}
