/*
 * Concrete multi-facility building over FacilityWithSlots, with its own content layout field.
 * InitFromScript fills the serialized facility list, layouts, icon group and layout name for a
 * building assembled in code, and WillBeRemoved clears every ObjectLinker relation keyed by each
 * facility's id.
 */
using System.Collections.Generic;

public class AirfieldFacilitiesBuilding : AirfieldFacilitiesBuilding<FacilityWithSlots>
{
	[System.Serializable]
	public class AirfieldFacilitiesBuildingEntity : AirfieldBuildingEntity
	{
		public AirfieldFacilitiesBuildingEntity(string settingsId) : base(settingsId)
		{
		}
	}

    public override string contentLayoutPrefab => m_contentLayoutPrefab;

    [UnityEngine.SerializeField] private string m_contentLayoutPrefab = "NoContentLayout";

    public void InitFromScript(List<FacilityWithSlots> facilities,
     List<FacilityWindow.ContentLayoutInfo> facilityContentLayouts,
     TrackingIconGroup trackingIconGroup, string contentLayoutPrefab)
    {
	    m_facilities = facilities;
        m_facilityContentLayouts = facilityContentLayouts;
        m_trackingIconGroup = trackingIconGroup;
        m_contentLayoutPrefab = contentLayoutPrefab;
    }

    public override void WillBeRemoved()
    {
        base.WillBeRemoved();
        foreach(var f in facilities)
        {
            ObjectLinker.RemoveAllRelations(f.id);
        }
    }
}
