/*
 * A carrier subtype with no behavior of its own; its nested entity only passes the prefab name and
 * settings id to the base entity.
 */
using System;
using UnityEngine;

namespace DrateLix.Game.Staff
{
    public class AirfieldUniversalTruck : AirfieldUniversalCarrier
    {
        [Serializable]
        public new class AirfieldUniversalTruckEntity : AirfieldUniversalCarrierEntity
        {
            public AirfieldUniversalTruckEntity(string prefabName, string settingsId) : base(prefabName, settingsId)
            {
            }
        }
    }
}
