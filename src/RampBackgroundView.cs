/*
 * Shows or hides a background image to match a parking ramp's schedule mode. It follows the ramp's
 * mode-change event and drops that subscription when the component is disabled or destroyed.
 */
using DrateLix.Game.Buildings;
using UI;
using UnityEngine;
using UnityEngine.UI;

public class RampBackgroundView : MonoBehaviour
{
	[SerializeField] private Image m_background;
	private AirlinerParking m_ramp;

	/// <summary>
	/// Passing the ramp already shown does nothing. Otherwise the old handler is removed before
	/// switching, so only one ramp drives the image. The immediate ModeChanged call syncs the image
	/// without waiting for an event. The ramp must be non-null, because it is dereferenced at once.
	/// </summary>
	public void ShowRamp(AirlinerParking ramp)
	{
		if (m_ramp != ramp)
		{
			if (m_ramp != null)
			{
				m_ramp.changedModeEvent -= ModeChanged;
			}
			
			m_ramp = ramp;
			m_ramp.changedModeEvent += ModeChanged;
			ModeChanged(m_ramp.mode, m_ramp);
		}
	}

	/// <summary>
	/// Scheduled hides the background and OnDemand shows it. Any other mode leaves the current
	/// state unchanged.
	/// </summary>
	private void ModeChanged(AirlinerParking.ScheduleMode newMode, AirlinerParking ramp)
	{
		if (m_background == null)
		{
			Debug.LogError("m_background == null");
		}
		switch (newMode)
		{
			case AirlinerParking.ScheduleMode.Scheduled:
				m_background.enabled = false;
				break;
			case AirlinerParking.ScheduleMode.OnDemand:
				m_background.enabled = true;
				break;
		}
	}

	private void OnDisable()
	{
		if (m_ramp != null)
		{
			m_ramp.changedModeEvent -= ModeChanged;
			m_ramp = null;
		}
	}

	private void OnDestroy()
	{
		if (m_ramp != null)
		{
			m_ramp.changedModeEvent -= ModeChanged;
			m_ramp = null;
		}
	}
}
