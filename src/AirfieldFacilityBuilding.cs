/*
 * Concrete single-facility building over FacilityWithSlots, adding public level and next-level
 * price fields and its own serialized content layout name.
 */
using System;
using DrateLix.Game.Staff;
using UnityEngine;

public class AirfieldFacilityBuilding : AirfieldFacilityBuilding<FacilityWithSlots>
{
    [Serializable]
    public class AirfieldFacilityBuildingEntity : AirfieldBuildingEntity
    {
        public AirfieldFacilityBuildingEntity(string settingsId) : base(settingsId)
        {
        }
    }

    public int nextLevelPrice;
    public int level;

    public override string contentLayoutPrefab => m_contentLayoutPrefab;
    [UnityEngine.SerializeField] private string m_contentLayoutPrefab = "NoContentLayout";

}
