/*
 * Switches a set of configured lights on and off each frame to follow the day/night state, unless
 * lights are blocked by hand. On Awake the component registers itself with a resolved DayNight and
 * unregisters on destroy. FrameUpdate feeds each light's settings the combined on/off flag. Each
 * light's mode can force it on, make it blink, or both.
 */
using System;
using System.Collections.Generic;
using DrateLix.Time;
using DrateLix.Utilities;
using UnityEngine;

public class AirlinerLightsController : MonoBehaviour, ILightsController
{
	/// <summary>
	/// A flags enum, so modes combine: alwaysTurnOn | blinking (3) gives a light that is on
	/// regardless of day/night but still blinks.
	/// </summary>
	[Flags]
	public enum LightWorkMode
	{
		normal = 0,
		alwaysTurnOn = 1,
		blinking = 2
	}

	[Serializable]
	public class LightWithSettings
	{
		public Light light;

		[EnumFlag]
		public LightWorkMode workMode;

		public float blinkingInterval;

		[NonSerialized]
		private float m_intervalCountDown;

		/// <summary>
		/// The countdown goes down by TimeManager.deltaTime on every call, including calls from
		/// TurnGlobalLights. With blinkingInterval 1 and a countdown starting at 0, the light is
		/// lit while the countdown falls from 0 to -1. At -1 it resets to 1, and the light is then
		/// forced off until the countdown reaches 0 again.
		/// </summary>
		public void Update(bool lightsOn, float dt)
		{
			m_intervalCountDown -= TimeManager.deltaTime;
			if ((workMode & LightWorkMode.alwaysTurnOn) == 0)
			{
				light.gameObject.SetActive(lightsOn);
			}
			else
			{
				light.gameObject.SetActive(value: true);
			}
			// Blinking only ever hides a light that the previous step turned on, so a blinking
			// light with lights off and no alwaysTurnOn stays off.
			if ((workMode & LightWorkMode.blinking) != LightWorkMode.blinking)
			{
				return;
			}
			if (m_intervalCountDown > 0f)
			{
				light.gameObject.SetActive(value: false);
			}
			else if (m_intervalCountDown <= 0f - blinkingInterval)
			{
				m_intervalCountDown = blinkingInterval;
			}
		}
	}

	[SerializeField]
	private List<LightWithSettings> m_lights = new List<LightWithSettings>();

	private DayNight m_dayNight;

	private void Awake()
	{
		m_dayNight = DependencyResolver.Get<DayNight>(true);
		if (m_dayNight != null)
		{
			m_dayNight.RegisterLightsController(this);
		}
	}

	private void OnDestroy()
	{
		if (m_dayNight != null)
		{
			m_dayNight.UnRegisterLightsController(this);
		}
	}

	public void TurnGlobalLights(bool on)
	{
		for (int i = 0; i < m_lights.Count; i++)
		{
			m_lights[i].Update(on, 0f);
		}
	}

	public bool requireUpdate => true;

	public void FrameUpdate(float dt)
	{
		for (int i = 0; i < m_lights.Count; i++)
		{
			// Lights turn on only when DayNight reports them active and manuallyBlockLights is
			// false.
			m_lights[i].Update(m_dayNight.lightsIsActive && !manuallyBlockLights, dt);
		}
	}

	public bool manuallyBlockLights { get; set; }
}
