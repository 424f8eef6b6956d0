/*
 * Spins up to four rotor transforms each frame at speeds driven by DOTween sequences. The
 * sequences ease two shared speed values between stop, taxing and flight levels. Each rotor uses
 * speed1 or speed2 depending on its taxing flag, so during taxing only the flagged rotors turn.
 * The controller registers as a time observer so that game speed scales both the per-frame
 * rotation and tween playback. It saves its state plus the fraction of any running transition, so
 * a load resumes the tween midway.
 */
using System;
using DG.Tweening;
using DrateLix.Time;
using DrateLix.Utilities;
using UnityEngine;

public class RotorsController : MonoBehaviour, ISavable, ITime {

	[SerializeField] Transform      m_rotorLeft2;
	[SerializeField] bool           m_rotorLeft2Taxing;
	[SerializeField] Transform      m_rotorLeft1;
	[SerializeField] bool           m_rotorLeft1Taxing = true;
	[SerializeField] Transform      m_rotorRight1;
	[SerializeField] bool           m_rotorRight1Taxing = true;
	[SerializeField] Transform      m_rotorRight2;
	[SerializeField] bool           m_rotorRight2Taxing;


	[SerializeField] float          m_flightRotorsAngleSpeed    = 100f;
	[SerializeField] float          m_taxingRotorsAngleSpeed    = 2f;
	[SerializeField] AnimationCurve m_stopTaxingCurve;
	[SerializeField] AnimationCurve m_taxingFlightCurve;
	[SerializeField] AnimationCurve m_flightTaxingCurve;
	[SerializeField] AnimationCurve m_taxingStopCurve;
	[SerializeField] float m_stopTaxingTransitionTime   = 3f;
	[SerializeField] float m_taxingFlightTransitionTime = 3f;
	[SerializeField] float m_flightTaxingTransitionTime = 3f;
	[SerializeField] float m_taxingStopTransitionTime   = 3f;
	[SerializeField] Vector3 m_rotationVector = new Vector3(1,0,0);

	[SerializeField , InspectorButton("Stop")]
	bool m_stop;
	[SerializeField , InspectorButton("Taxing")]
	bool m_taxing;
	[SerializeField , InspectorButton("Flight")]
	bool m_flight;

	/// <summary>
	/// Snapshot of the state and the transition progress. A finished or absent tween is saved as
	/// float.MaxValue, which SwitchStateTween treats as a fresh switch rather than a restore.
	/// </summary>
	[Serializable]
	private class RotorsControllerEntity : GlobalEntity {

		State m_state;
		State m_oldState;
		float m_transitionTime;

		public RotorsControllerEntity(RotorsController rotorsController) {
			m_state = rotorsController.m_state;
			m_oldState = rotorsController.m_state;
			
			if (rotorsController.m_tween != null && rotorsController.m_tween.IsComplete() == false) {
				// DOTween's elapsed percentage lies between 0 and 1, which matches the fraction
				// that Goto later multiplies by the duration.
				m_transitionTime = rotorsController.m_tween.ElapsedPercentage();
			} else {
				m_transitionTime = float.MaxValue;
			}
		}

		public void Apply(RotorsController rotorsController) {
			rotorsController.SwitchState(m_state, m_transitionTime);
		}
	}

	public enum State {
		Stop, Taxing, Flight
	}

	State       m_oldState;
	State       m_state     = State.Stop;
	float       m_transitionTime;
	Tween   m_tween;

	public float speed1, speed2;
	public float m_scale;
	public string savableName => "RotorsController";

	Animator m_animator;

	/// <summary>
	/// Caches which rotor slots are assigned so Update can skip the empty ones.
	/// </summary>
	void Awake()
	{
		m_animator = GetComponent<Animator>(); 
		ObserversManager<ITime>.Add(this);

		hasRotorLeft1 = m_rotorLeft1 != null;
		hasRotorLeft2 = m_rotorLeft2 != null;
		hasRotorRight1 = m_rotorRight1 != null;
		hasRotorRight2 = m_rotorRight2 != null;
	}

	void OnDestroy() {		
		ObserversManager<ITime>.Remove(this);
	}

	public void SetAnimator(Animator animator) {
		m_animator = animator;
	}

	public void Create() {
	}

	public GlobalEntity Save() {
		return new RotorsControllerEntity(this);
	}

	public void Loaded(GlobalEntity savedEntity) {
	}

	public ISavableBehaviorPolicy behaviorPolicy => ISavableBehaviorPolicy.Default;

	public void Load(GlobalEntity savedEntity) {
		(savedEntity as RotorsControllerEntity).Apply(this);
	}

	public void Stop() {
		SwitchState(State.Stop, float.MaxValue);
	}

	public void Taxing() {
		SwitchState(State.Taxing, float.MaxValue);
	}

	public void Flight() {
		SwitchState(State.Flight, float.MaxValue);
	}
	
	void SwitchState(State state, float progress = float.MaxValue) {
		SwitchStateTween(state, progress);
	}

	void SwitchStateTween(State state, float progress = 0f) {
		// Kills any running transition without completing it, so the speeds continue from their
		// current values toward the new targets.
		if (m_tween != null) {
			m_tween.Kill(false);
		}

		switch (state) {
			case State.Flight: {
				Sequence seq = DOTween.Sequence();
				// Flight drives both speeds to the flight speed, so every rotor spins regardless
				// of its taxing flag.
				var a = DOTween.To(() => speed1, x => speed1 = x, m_flightRotorsAngleSpeed, m_taxingFlightTransitionTime).SetEase(m_taxingFlightCurve);
				var b = DOTween.To(() => speed2, x => speed2 = x, m_flightRotorsAngleSpeed, m_taxingFlightTransitionTime).SetEase(m_taxingFlightCurve);
				seq.Append(a);
				seq.Join(b);
				m_tween = seq;
			}
				break;
			case State.Taxing: {
				Sequence seq = DOTween.Sequence();
				// Taxing can be reached from either stop or flight, so its duration and curve
				// depend on the previous state. speed2 drops to 0, so only rotors flagged as
				// taxing keep turning.
				var transitionTime = m_oldState == State.Stop ? m_stopTaxingTransitionTime : m_flightTaxingTransitionTime;
				var curve          = m_oldState == State.Stop ? m_stopTaxingCurve : m_flightTaxingCurve;
				var a              = DOTween.To(() => speed1, x => speed1 = x, m_taxingRotorsAngleSpeed, transitionTime).SetEase(curve);
				var b              = DOTween.To(() => speed2, x => speed2 = x, 0f, transitionTime).SetEase(curve);
				seq.Append(a);
				seq.Join(b);
				m_tween = seq;
			}
				break;
			case State.Stop: {
				Sequence seq = DOTween.Sequence();
				var a = DOTween.To(() => speed1, x => speed1 = x, 0f, m_taxingStopTransitionTime).SetEase(m_taxingStopCurve);
				var b = DOTween.To(() => speed2, x => speed2 = x, 0f, m_taxingStopTransitionTime).SetEase(m_taxingStopCurve);
				seq.Append(a);
				seq.Join(b);
				m_tween = seq;
			}
				break;
		}

		m_tween.SetAutoKill();
		// Takes the current game time scale when the tween is created. Later changes arrive
		// through TimeSpeedHasBeenChanged.
		m_tween.timeScale = TimeManager.timeScale;

		// A restored tween is jumped to its saved point, e.g. 0.5 of a 3 s transition resumes at
		// 1.5 s; m_oldState changes only on a fresh switch.
		if (progress != float.MaxValue) {
			m_tween.Goto(progress*m_tween.Duration());
			m_state = state;
		} else {
			m_oldState = m_state;
			m_state = state;
		}

		m_tween.Play();
	}

	bool hasRotorLeft1;
	bool hasRotorLeft2;
	bool hasRotorRight1;
	bool hasRotorRight2;
	/// <summary>
	/// The rotation per frame is m_scale times the frame time times the selected speed; for
	/// example, a scale of 1, a 0.02 s frame and a speed of 100 give 2 degrees. Left rotors get the
	/// negated angle so the two sides turn opposite ways.
	/// </summary>
	void Update() {
		var angle = m_scale*Time.deltaTime;

		if (hasRotorLeft2) {
				RotateTrans(m_rotorLeft2, -angle*(m_rotorLeft2Taxing ? speed1 : speed2));
		}
		
		if (hasRotorLeft1) {
			RotateTrans(m_rotorLeft1, -angle*(m_rotorLeft1Taxing ? speed1 : speed2));
		}

		if (hasRotorRight1) {
			RotateTrans(m_rotorRight1, angle*(m_rotorRight1Taxing ? speed1 : speed2));
		}

		if (hasRotorRight2) {
			RotateTrans(m_rotorRight2, angle*(m_rotorRight2Taxing ? speed1 : speed2));
		}
	}

	void RotateTrans(Transform rotor, float angle) {
		// Skips Rotate when the angle is zero, as with a stopped rotor or a zero scale.
		if (angle != 0f) {
			rotor.Rotate(m_rotationVector, angle, Space.Self);
		}
	}

	public void OnPause() {		
	}

	public void OnResume() {
	}

	public void TimeSpeedHasBeenChanged(SpeedType speedType, float timeSpeed) {
		// Caps the speed type's integer value at 3 before looking up the rotation scale, while the
		// tween itself takes the raw timeSpeed.
		var clampedSpeedType = (SpeedType)Mathf.Min(3, (int)speedType);
		m_scale = TimeManager.GetTimeScaleForSpeed(clampedSpeedType);
		if (m_tween != null) {
			m_tween.timeScale = timeSpeed;
		}
	}

}
