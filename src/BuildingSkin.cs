/*
 * Shows the skin object whose road type matches the active staff road and hides the others. The
 * choice is applied again on every change event from the road skins. If nothing matches, the last
 * configured skin stays visible.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class BuildingSkin : MonoBehaviour
{
	[System.Serializable]
	public class SkinConfig
	{
		public RoadType roadType;
		public GameObject skinObject;
	}

	[SerializeField]
	private List<SkinConfig> m_skins;

	public IList<SkinConfig> skins => m_skins;

	public enum RoadType
	{
		StaffRoadGrass,
		StaffRoadTarmack,
		StaffRoadAsphalt,
		StaffRoad
	}

	public void InitFromScript(List<SkinConfig> skins)
	{
		m_skins = skins;
	}

	void Start()
	{
		Apply();
		RoadSkins.ActiveStaffRoadHasBeenChanged += ActiveStaffRoadHasBeenChanged;
	}

    private void ActiveStaffRoadHasBeenChanged(TypeId TypeId)
    {
		Apply();
    }

    void OnDestroy()
	{
		RoadSkins.ActiveStaffRoadHasBeenChanged -= ActiveStaffRoadHasBeenChanged;
	}

	private void Apply()
	{
		bool atLeastOneSkinShown = false;
		foreach (var skin in m_skins)
		{
			// The enum name is converted to a TypeId, so each road type's name must equal the road
			// id it stands for.
			var currentRoad = (TypeId)skin.roadType.ToString() == RoadSkins.currentRoad;
			if (currentRoad)
			{
				atLeastOneSkinShown = true;
			}
			skin.skinObject.SetActive(currentRoad);
		}
		// This fallback keeps the building from ending up with every skin hidden.
		if (!atLeastOneSkinShown && m_skins.Count > 0)
		{
			m_skins.Last().skinObject.SetActive(true);
		}
	}
}
