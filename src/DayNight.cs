/*
 * Drives scene lighting from the game clock. Each frame, Update turns TimeManager.Now into a
 * fraction of the day. Each LightSource maps that fraction onto its own time window, moves its
 * light along a rotated cubic Bézier arch, and sets colour, intensity and shadow strength from
 * curves. The same fraction is blended half and half with the camera's zoom height to pick the
 * three ambient colours. When night mode is unlocked and the hour falls in the "Night" time slot,
 * emission materials turn white and registered ILightsController instances are told to switch
 * global lights on. Awake builds the controller list and each source's trajectory, which Start and
 * Update rely on.
 */
using DrateLix.Time;
using DrateLix.Utilities;
using System;
using System.Collections.Generic;
using UnityEngine;

public class DayNight : MonoBehaviour, IGameUpdate
{
	/// <summary>
	/// Arch-shaped path for one light, built from four control points and sampled by a cubic
	/// Bézier. UpdateTrajectory must run before GetPoint.
	/// </summary>
	[Serializable]
	public class Trajectory
	{
		public float radius = 100f;
		public float height = 150f;
		public float minHeight = 1f;
		public Vector3 rotation = new Vector3(45, 0, 0);

		private Vector3[] m_trajectory;
		/// <summary>
		/// Reusable buffer of 50 samples, filled only when the debug path is drawn.
		/// </summary>
		private OrientedPoint[] m_orientedPoints = new OrientedPoint[50];
		private CubicBezier3D m_trajectoryBezier;

		[SerializeField][ConditionalField("m_debug", true)] private Color m_gizmosColor = Color.red;
		[SerializeField][ConditionalField("m_debug", true)] private Color m_bezierGizmosColor = Color.magenta;
		[SerializeField][ConditionalField("m_debug", true)] private Color m_bezierPathGizmosColor = Color.yellow;
		[SerializeField] private bool m_debug;

		public void UpdateTrajectory()
		{
			// The points go low at -radius, up to height, across to +radius and back down. With
			// radius 100, height 150 and minHeight 1 they are (-100,1,0), (-100,150,0),
			// (100,150,0) and (100,1,0).
			m_trajectory = new Vector3[4];

			m_trajectory[0] = new Vector3(-radius, minHeight, 0);
			m_trajectory[1] = new Vector3(-radius, height, 0);
			m_trajectory[2] = new Vector3(radius, height, 0);
			m_trajectory[3] = new Vector3(radius, minHeight, 0);

			// Only the copy is rotated about the world origin. m_trajectory keeps the unrotated
			// points, so the red outline and the Bézier hull differ by the rotation.
			Vector3[] rotatedPoints = new Vector3[4];
			m_trajectory.CopyTo(rotatedPoints, 0);
			Quaternion rot = Quaternion.Euler(rotation);
			rotatedPoints[0] = rot * rotatedPoints[0];
			rotatedPoints[1] = rot * rotatedPoints[1];
			rotatedPoints[2] = rot * rotatedPoints[2];
			rotatedPoints[3] = rot * rotatedPoints[3];

			m_trajectoryBezier = new CubicBezier3D(rotatedPoints);
		}

		public void OnDrawGizmos()
		{
			if (m_debug) {
				if (m_trajectory != null) {
					Gizmos.color = m_gizmosColor;
					for (int i = 0; i < m_trajectory.Length; i++) {
						Vector3 a = m_trajectory[i];
						// The modulo index joins the last point back to the first, giving a closed
						// outline.
						Vector3 b = m_trajectory[(i + 1) % m_trajectory.Length];
						Gizmos.DrawLine(a, b);
					}
				}
				if (m_trajectoryBezier != null && m_trajectoryBezier.points.Length > 0) {
					Gizmos.color = m_bezierGizmosColor;
					for (int i = 0; i < m_trajectoryBezier.points.Length; i++) {
						Vector3 a = m_trajectoryBezier.points[i];
						Vector3 b = m_trajectoryBezier.points[(i + 1) % m_trajectoryBezier.points.Length];
						Gizmos.DrawLine(a, b);
					}
					Gizmos.color = m_bezierPathGizmosColor;
					OrientedPoint[] path = m_trajectoryBezier.GenerateAndApplyPathToArray(m_orientedPoints);
					for (int i = 0; i < path.Length; i++) {
						Vector3 a = path[i].position;
						Vector3 b = path[(i + 1) % path.Length].position;
						Gizmos.DrawLine(a, b);
					}
				}
			}
		}

		/// <summary>
		/// progress is expected in 0..1. m_trajectoryBezier is null until UpdateTrajectory has run.
		/// </summary>
		public Vector3 GetPoint(float progress)
		{
			return m_trajectoryBezier.GetPoint(progress);
		}
	}

	/// <summary>
	/// One light that is active between startTime and endTime, given in hours. An optional second
	/// light runs the same arch in reverse.
	/// </summary>
	[Serializable]
	public class LightSource
	{
		[Range (0, 24)]
		public float startTime = 5;
		[Range(0, 24)]
		public float endTime = 21;
		public Trajectory trajectory;
		public Light light;
		public Gradient lightColor;
		public AnimationCurve intensity;
		public AnimationCurve shadowStrength;

		public bool m_needOppositeLight = true;
		[ConditionalField("m_needOppositeLight", true)]
		public Light lightOpposite;
		[ConditionalField("m_needOppositeLight", true)]
		public Gradient lightColorOpposite;
		[ConditionalField("m_needOppositeLight", true)]
		public AnimationCurve intensityOpposite;

		[SerializeField]
		private bool m_debug;
		bool b = true;

		/// <summary>
		/// Start, end and window length as fractions of a day, set by Init.
		/// </summary>
		float m_startTimeScalar;
		float m_endTimeScalar;
		float m_localScalar;

		public void Init()
		{
			trajectory.UpdateTrajectory();
			m_startTimeScalar = startTime / 24f;
			m_endTimeScalar = endTime / 24f;
			// A window that crosses midnight pushes its end into the next day. For start 20 and
			// end 6: 0.833 and 0.25 become 0.833 and 1.25, so the length is 0.417.
			if (m_startTimeScalar > m_endTimeScalar) {
				m_endTimeScalar += 1f;
			}
			m_localScalar = m_endTimeScalar - m_startTimeScalar;
		}

		public void Evaluate(float progress)
		{
			// Times before the start are moved into the next day so a window across midnight stays
			// continuous. For start 20 and end 6, progress 0.1 (02:24) becomes 1.1, and f = (1.1 -
			// 0.833) / 0.417 ≈ 0.64.
			if (progress < m_startTimeScalar) {
				progress += 1;
			}
			float f = (progress - m_startTimeScalar) / m_localScalar;
			// lightOpposite must be assigned even when m_needOppositeLight is false, because it is
			// deactivated here and below.
			if (f < 0f || f > 1f) {
				light.gameObject.SetActive(false);
				lightOpposite.gameObject.SetActive(false);
				return;
			}
			light.intensity = intensity.Evaluate(f);
			// Near-zero intensities hide the light entirely. While hidden, its position and colour
			// are left as they were.
			if (light.intensity > 0.01f) {
				light.color = lightColor.Evaluate(f);
				light.shadowStrength = Mathf.Clamp01(shadowStrength.Evaluate(f));
				var position = trajectory.GetPoint(f);
				light.transform.position = position;
				// The arch is rotated about the origin, so aiming at Vector3.zero points the light
				// at the arch's centre.
				light.transform.LookAt(Vector3.zero);
				light.gameObject.SetActive(true);
			} else {
				light.gameObject.SetActive(false);
			}
			if (m_needOppositeLight) {
				lightOpposite.intensity = intensityOpposite.Evaluate(f);
				if (lightOpposite.intensity > 0.01f) {
					lightOpposite.color = lightColorOpposite.Evaluate(f);
					// 1 - f runs the opposite light backwards. At f = 0.25 it sits at the
					// three-quarter point.
					lightOpposite.transform.position = trajectory.GetPoint(1 - f);
					lightOpposite.transform.LookAt(Vector3.zero);
					lightOpposite.gameObject.SetActive(true);
				} else {
					lightOpposite.gameObject.SetActive(false);
				}
			} else {
				lightOpposite.gameObject.SetActive(false);
			}
		}

		public void OnDrawGizmos()
		{
			trajectory.OnDrawGizmos();
		}
	}

	[SerializeField]
	private List<LightSource> m_lightSources = new List<LightSource>();
	[SerializeField] private Gradient skyColor;
	[SerializeField] private Gradient skyColorHeight;
	[SerializeField] private Gradient groundColor;
	[SerializeField] private Gradient groundColorHeight;
	[SerializeField] private Gradient equatorColor;
	[SerializeField] private Gradient equatorColorHeight;
	[SerializeField] private List<StageSetup> m_stages;

	[SerializeField] private List<Material> opaqueSurfaces;
	[SerializeField] private List<Material> emissionMaterials;
	/// <summary>
	/// Hours taken from the "Night" time slot in Start. Both stay 0 if that slot is missing.
	/// </summary>
	float m_lightsStartHour;
	float m_lightsEndHour;
	[SerializeField] private Material m_skyboxMaterial;

	[SerializeField] private Material innerWallSelectionMaterial;

	/// <summary>
	/// Null until the first UpdateSources call, so the materials are always written once, then only
	/// when the colour changes.
	/// </summary>
	Color? m_currentEmissionColor;
	private bool m_lightIsActive = true;
	public bool lightsIsActive {
		get { return m_lightIsActive; }
		set {
			// Controllers are notified only on a real change. Because the initial value is true,
			// the first daytime frame sends TurnLights(false).
			if (value == m_lightIsActive) {
				return;
			}
			m_lightIsActive = value;
			TurnLights(m_lightIsActive);
		}
	}
	bool nightModeIsActive;
	List<ILightsController> m_lightsControllers;
	public static bool nightTime;

	void Awake()
	{
		DependencyResolver.Add(this);
		ObserversManager<IGameUpdate>.Add(this);
		m_lightsControllers = new List<ILightsController>();
		// An empty inspector list is filled with every opaque surface that has an emission map.
		if (emissionMaterials.Count == 0) {
			foreach (var material in opaqueSurfaces) {
				if (material.GetTexture("_EmissionMap") != null) {
					emissionMaterials.Add(material);
				}
			}
		}
		InitSources();
	}

	void OnDestroy()
	{
		ObserversManager<IGameUpdate>.Remove(this);
	}

	void InitSources()
	{
		foreach (var item in m_lightSources) {
			item.Init();
		}
	}

	public void GameUpdate()
	{
		// Only controllers reporting requireUpdate are advanced, using game-scaled delta time.
		for (int i = 0; i < m_lightsControllers.Count; i++) {
			var controller = m_lightsControllers[i];
			if (controller.requireUpdate) {
				controller.FrameUpdate(TimeManager.deltaTime);
			}
		}
	}

	void Start()
	{
		UpdateSources();
		if (DependencyResolver.Get<OperationalManager>().timeSlotSettings.TryGetValue("Night", out TimeSlotsZoneSettings zoneSettings)) {
			m_lightsStartHour = zoneSettings.startTime / 60;
			// Slot values are divided by 60 to give hours, and the end wraps past midnight. A
			// startTime of 1260 with a duration of 600 gives start 21 and end 31 % 24 = 7.
			m_lightsEndHour = (zoneSettings.startTime + zoneSettings.duration) / 60 % 24;
		}
		LockManager lockManager = DependencyResolver.Get<LockManager>();
		if (lockManager.IsItemAvailable(LockManager.kFeatureCategory, Global.AirportFeatures.NightMode)) {
			nightModeIsActive = true;
		} else {
			// Night mode stays off until the feature is unlocked. FeaturesListener then follows
			// its lock state.
			lockManager.AddLockerListener(LockManager.kFeatureCategory, FeaturesListener);
		}
	}

	void FeaturesListener(string lockerName, bool unlock)
	{
		if (lockerName == Global.AirportFeatures.NightMode) {
			nightModeIsActive = unlock;
		}
	}

	void Update()
	{
		UpdateSources();
	}

	public void UpdateSources()
	{
		DateTime time = TimeManager.Now;
		// Fraction of the day; 18:00 gives 0.75.
		float t = (float)time.TimeOfDay.TotalHours / 24;

		foreach (LightSource source in m_lightSources) {
			source.Evaluate(t);
		}

		// Camera height normalised between the zoom limits; InverseLerp clamps it to 0..1.
		float height = Mathf.InverseLerp(SHCamera.instance.minZoomDistance, SHCamera.instance.maxZoomDistance, SHCamera.instance.activeCamera.transform.position.y);
		Color skyColorTime = skyColor.Evaluate(t);
		Color skyColorHeight = this.skyColorHeight.Evaluate(height);
		RenderSettings.ambientSkyColor = Color.Lerp(skyColorTime, skyColorHeight, 0.5f);
		Color equatorColorTime = equatorColor.Evaluate(t);
		Color equatorColorHeight = this.equatorColorHeight.Evaluate(height);
		RenderSettings.ambientEquatorColor = Color.Lerp(equatorColorTime, equatorColorHeight, 0.5f);
		Color groundColorTime = groundColor.Evaluate(t);
		Color groundColorHeight = this.groundColorHeight.Evaluate(height);
		RenderSettings.ambientGroundColor = Color.Lerp(groundColorTime, groundColorHeight, 0.5f);

		Color color = new Color(0, 0, 0);
		bool emitionOn = false;
		if (nightModeIsActive) {
			int currentHour = TimeManager.Now.Hour;
			// Both ends are inclusive, with the integer hour compared against float bounds. For a
			// wrapping 21..7 window, hours 23 and 3 are on, hour 12 is off, and all of hour 7 is
			// still on.
			if (m_lightsStartHour <= m_lightsEndHour) {
				if (currentHour >= m_lightsStartHour && currentHour <= m_lightsEndHour) {
					color = new Color(1, 1, 1);
					emitionOn = true;
				}
			} else if (currentHour >= m_lightsStartHour || currentHour <= m_lightsEndHour) {
				color = new Color(1, 1, 1);
				emitionOn = true;
			}
		}
		// Materials are written only when the colour changes. Those without an emission map are
		// skipped.
		if (m_currentEmissionColor == null || m_currentEmissionColor != color) {
			foreach (var material in emissionMaterials) {
				if (material.GetTexture("_EmissionMap") != null) {
					material.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
					material.SetColor("_EmissionColor", color);
				}
			}
			m_currentEmissionColor = color;
		}

		lightsIsActive = emitionOn;
	}

	private void OnDrawGizmos()
	{
		foreach (var source in m_lightSources) {
			source.OnDrawGizmos();
		}
	}

	[Serializable]
	public struct StageSetup
	{
		public Color lightColor;
		public float shadowStrength;
		public Color ambientColor;
		public float intensity;
	}

	public void RegisterLightsController(ILightsController lightsController)
	{
		m_lightsControllers.Add(lightsController);
		// A controller that registers mid-night immediately receives the current state.
		lightsController.TurnGlobalLights(lightsIsActive);
	}

	public void UnRegisterLightsController(ILightsController lightsController)
	{
		m_lightsControllers.Remove(lightsController);
	}

	public void TurnLights(bool on)
	{
		for (int i = 0; i < m_lightsControllers.Count; i++) {
			m_lightsControllers[i].TurnGlobalLights(on);
		}
	}
}
