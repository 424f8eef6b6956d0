/*
 * Flies an airliner's Transform down a landing path built from the per-type maneuver list in the
 * landing/take-off settings, as an action that can be saved and resumed. The constructor flattens
 * the stored landing direction, registers with the ITime observers and precomputes the trajectory
 * that landingEndPoint and landingEndSpeed read. Run rebuilds the same points and chains one
 * linear DOTween tween per segment into a sequence whose completion calls Done. It delays that
 * sequence so touchdown lines up with the stored approach time, then seeks to the elapsed time
 * kept in the entity. Update copies the elapsed time back into the entity, while OnPause, OnResume
 * and TimeSpeedHasBeenChanged keep the sequence in step with game time.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using DrateLix.Airliners;
using DrateLix.Structures;
using DrateLix.Time;
using DrateLix.Utilities;
using UnityEngine;

namespace DrateLix.Game.Actions
{
public class ActionLanding : Action, ITime
{
    /// <summary>
    /// Serialized landing state: the ground touchdown point, the direction along which maneuver
    /// distances are laid out from it, the approach time and how far the sequence has run.
    /// </summary>
    [Serializable]
    public class ActionLandingEntity : ActionEntity
    {
        public SerializableVector3 touchdownPoint;
        public SerializableVector3 landingDirection;
        /// <summary>
        /// Held in internal time units; Run converts it with
        /// TimeManager.ConvertFromInternalDuration before comparing it with tween seconds.
        /// </summary>
        public float approachTime;

        /// <summary>
        /// Written on every Update and passed to Goto in Run, so a reloaded landing continues from
        /// the same point of the sequence.
        /// </summary>
        public float mainSequenceElapsed;

        public ActionLandingEntity(Vector3 touchdownPoint, Vector3 landingDirection, float approachTime)
        {
            this.approachTime = approachTime;
            this.touchdownPoint = (SerializableVector3) touchdownPoint;
            this.landingDirection = (SerializableVector3) landingDirection;
        }
    }

    private ActionLandingEntity m_entity => GetEntity<ActionLandingEntity>();

    private Transform m_target;
    private Vector3 m_flatLandingDirection;
    private Tween m_sequence;
    private Sequence m_speedSequence;
    private float m_baseTimeScale;

    private float m_currentSpeed;

    private Vector3[] m_landingTrajectory;

    /// <summary>
    /// Last trajectory point, where the final maneuver leaves the airliner; filled by
    /// GenerateTrajectory during construction.
    /// </summary>
    public Vector3 landingEndPoint => m_landingTrajectory[m_landingTrajectory.Length - 1];

    public Tween m_mainSequence = null;

    /// <summary>
    /// Velocity of the final maneuver, set by GenerateTrajectory.
    /// </summary>
    public float landingEndSpeed
    {
        get;
        private set;
    }

    public static ActionLanding Create(Transform target, ActionLandingEntity entity)
    {
        return new ActionLanding(target, entity);
    }

    public ActionLanding(Transform target, ActionLandingEntity entity) : base(entity)
    {
        m_target = target;
        m_flatLandingDirection = (Vector3) m_entity.landingDirection;

        // Clearing y before normalizing keeps the direction horizontal with unit length, so each
        // maneuver Dest is a ground distance and heights are applied separately.
        m_flatLandingDirection.y = 0;
        m_flatLandingDirection.Normalize();
        // Paired with the removal in Done; until then the action receives pause, resume and speed
        // changes.
        ObserversManager<ITime>.Add(this);

        m_baseTimeScale = TimeManager.timeScale;

        GenerateTrajectory();
    }

    /// <summary>
    /// Places each maneuver at touchdownPoint + flat direction × Dest, with its height as y, the
    /// same formula Run uses. With Dest 200 and height 15, a touchdown at the origin and a
    /// direction of +x, the point is (200, 15, 0). Needs at least one maneuver, since the end speed
    /// is read from the last one.
    /// </summary>
    private void GenerateTrajectory()
    {
        Airliner airliner = m_target.GetComponent<Airliner>();
        Settings.AirplaneSettings airplaneSettings = airliner.airplaneSettings;

        Settings.AirplaneLandingTakeOffSettings settings =
            DependencyResolver.Get<Settings.AirplaneLandingTakeOffSettings>();

        List<Settings.AirplaneLandingTakeOffSettings.AirplaneManeuver> maneuvers =
            settings.LandingForAirplaneType(airplaneSettings.airplaneType);

        int numManeuvers = maneuvers.Count;
        float[] destinations = new float[numManeuvers];
        float[] heights = new float[numManeuvers];

        for (int i = 0; i < numManeuvers; i++)
        {
            Settings.AirplaneLandingTakeOffSettings.AirplaneManeuver maneuver = maneuvers[i];

            destinations[i] = maneuver.Dest;
            heights[i] = maneuver.height;
        }

        m_landingTrajectory = new Vector3[destinations.Length];
        for (int i = 0; i < m_landingTrajectory.Length; i++)
        {
            m_landingTrajectory[i] = (Vector3) (m_entity.touchdownPoint) + m_flatLandingDirection * destinations[i];
            m_landingTrajectory[i].y = heights[i];
        }
        landingEndSpeed = maneuvers[maneuvers.Count-1].velocity;
    }

    /// <summary>
    /// Predicts where a landing ends without building an action. The result is the last maneuver's
    /// Dest along the direction from touchDownPoint toward landingStartPoint, at that maneuver's
    /// height. This direction is normalized before its y is cleared. With no maneuvers the
    /// touchdown point is returned as is.
    /// </summary>
    public static Vector3 ReadyForTaxiPoint(Vector3 landingStartPoint,
                                            Vector3 touchDownPoint,
                                            Settings.AirplaneSettings.AirplaneType airplaneType)
    {
        Settings.AirplaneLandingTakeOffSettings settings =
            DependencyResolver.Get<Settings.AirplaneLandingTakeOffSettings>();

        List<Settings.AirplaneLandingTakeOffSettings.AirplaneManeuver> maneuvers =
            settings.LandingForAirplaneType(airplaneType);

        if (maneuvers == null || maneuvers.Count == 0)
            return touchDownPoint;

        Vector3 landingDirection = (landingStartPoint - touchDownPoint).normalized;

        landingDirection.y = 0;
        var readyForTaxiPoint = touchDownPoint + maneuvers[maneuvers.Count - 1].Dest * landingDirection;

        readyForTaxiPoint.y = maneuvers[maneuvers.Count - 1].height;
        return readyForTaxiPoint;
    }

    public override void Run()
    {
        base.Run();

        TimeManager timeManager = DependencyResolver.Get<TimeManager>();

        // airplane:
       
        Airliner airliner = m_target.GetComponent<Airliner>();
        Settings.AirplaneSettings airplaneSettings = airliner.airplaneSettings;

        Settings.AirplaneLandingTakeOffSettings settings =
            DependencyResolver.Get<Settings.AirplaneLandingTakeOffSettings>();

        List<Settings.AirplaneLandingTakeOffSettings.AirplaneManeuver> maneuvers =
            settings.LandingForAirplaneType(airplaneSettings.airplaneType);

        int numManeuvers = maneuvers.Count;
        // Local offset of the airliner's own touchdown point; each tween subtracts it after
        // rotation, so that point rather than the Transform origin follows the trajectory.
        Vector3 airlinerTouchDownOffset = airliner.touchDownPoint;

        float[] aircraftSpeeds = new float[numManeuvers];
        float[] aircraftSlopes = new float[numManeuvers];
        float[] destinations = new float[numManeuvers];
        float[] heights = new float[numManeuvers];

        for (int i = 0; i < numManeuvers; i++)
        {
            Settings.AirplaneLandingTakeOffSettings.AirplaneManeuver maneuver = maneuvers[i];

            aircraftSpeeds[i] = maneuver.velocity;
            aircraftSlopes[i] = maneuver.slope;
            destinations[i] = maneuver.Dest;
            heights[i] = maneuver.height;
        }

        // Scales maneuver velocities into distance per tween second.
        float realSecondDuration = timeManager.realSecondDuration;

        // Trajectory building:
        Vector3[] trajectorPoints = new Vector3[destinations.Length];

        // Completing the whole sequence is what finishes the action.
        Sequence mainSequence = DOTween.Sequence().SetEase(Ease.Linear).OnComplete(() => { Done(); });

        float secondTouchDownTime = 0;
        float fullLandingTime = 0;

        for (int i = 0; i < trajectorPoints.Length; i++)
        {
            trajectorPoints[i] = (Vector3) (m_entity.touchdownPoint) + m_flatLandingDirection * destinations[i];
            trajectorPoints[i].y = heights[i];
     

            if (i > 0)
            {
                Debug.DrawLine(trajectorPoints[i-1], trajectorPoints[i], Color.cyan, 15);
                
                // Segment length in the vertical plane, from the Dest and height differences; the
                // segment lasts distance / average speed. Example: Dest 100→0, height 10→0, speeds
                // 60→40 and realSecondDuration 1 give a distance of about 100.5 and an average of
                // 50. That makes inTime about 2.01 s, acceleration 20 and tweenAcceleration 0.4.
                float distance = new Vector2(destinations[i-1] - destinations[i],heights[i-1] - heights[i]).magnitude;
                float averageSpeed = (aircraftSpeeds[i-1] + aircraftSpeeds[i]) * realSecondDuration / 2f;
                
                float inTime = distance / averageSpeed;
                float acceleration = (aircraftSpeeds[i-1] - aircraftSpeeds[i]) * realSecondDuration;
                float tweenAcceleration = acceleration / averageSpeed;

                fullLandingTime += inTime;

                // Records the time at the end of a Touchdown stage; with several such stages the
                // last one counts, and with none it stays 0.
                if (maneuvers[i].stageType == Settings.AirplaneLandingTakeOffSettings.ManeuverTypes.Touchdown)
                {
                    secondTouchDownTime = fullLandingTime;
                }

                // Copies the loop index so each closure keeps its own segment.
                var segmentIndex = i;

                Tween tw = DOTween.To(v =>
                                      {
                                          // Position follows the acceleration-adjusted progress,
                                          // while pitch below uses the raw tween value v.
                                          var prog = UpdateProgressForAcceleration(tweenAcceleration, v);
                                          
                                          m_target.localPosition = Vector3.Lerp(trajectorPoints[segmentIndex - 1],
                                          trajectorPoints[segmentIndex], prog);

                                          // Only the pitch is replaced; yaw and roll come from the
                                          // current rotation, which LookAt sets before the
                                          // sequence starts.
                                          Vector3 euler = m_target.localRotation.eulerAngles;
                                          euler.x = Mathf.Lerp(aircraftSlopes[segmentIndex - 1],
                                                               aircraftSlopes[segmentIndex],
                                                               v);

                                          if (airliner.invertLandingPitch)
                                              euler.x = -euler.x;

                                          m_target.localRotation = Quaternion.Euler(euler);

                                          m_target.localPosition -=
                                              m_target.localRotation * (airlinerTouchDownOffset);
                                      }, 0f, 1f, inTime).SetEase(Ease.Linear);

                mainSequence.Append(tw);
            }
        }

        // Delay before the first segment, so touchdown happens at the approach time. An approach
        // of 30 s with touchdown reached 20 s into the segments gives a 10 s interval; if
        // touchdown takes longer than the approach, Max keeps the delay at 0.
        float touchDownFix = Mathf.Max(0, TimeManager.ConvertFromInternalDuration(m_entity.approachTime) - secondTouchDownTime);


        mainSequence.PrependInterval(touchDownFix);

        // Puts the airliner on the first point and turns it toward the touchdown point, fixing the
        // heading that the tweens keep.
        m_target.position = trajectorPoints[0];

        m_target.LookAt((Vector3) (m_entity.touchdownPoint));

        m_sequence = mainSequence;

        // Starts at the current game speed; later changes arrive through TimeSpeedHasBeenChanged.
        m_sequence.timeScale = TimeManager.timeScale;

        // Seeks to the saved elapsed time (0 for a new landing) without starting playback, then
        // plays or stays paused to match the game clock.
        m_sequence.Goto(m_entity.mainSequenceElapsed, false);
        if (TimeManager.isPaused)
            m_sequence.Pause();
        else
            m_sequence.Play();
    }

    /// <summary>
    /// Bends linear progress by the bump s = 2v(1 − v), which is 0 at both ends, so segment
    /// endpoints stay fixed. The progress rate runs from 1 + a/2 to 1 − a/2. For speeds 60→40 with
    /// an average of 50 (a = 0.4) that is 1.2 to 0.8, matching 60/50 and 40/50. At v = 0.5 the
    /// result is 0.55.
    /// </summary>
    private float UpdateProgressForAcceleration(float tweenAcceleration, float v)
    {
        float elementChanged = (v - 0.5f) * 2f;
        float s = (1f - elementChanged * elementChanged) / 2f;

        return v + tweenAcceleration * 0.25f * s;
    }

    public override void Update()
    {
        base.Update();
        // Elapsed(true) includes loops; storing it lets Run resume at the same moment after a
        // load.
        m_entity.mainSequenceElapsed = m_sequence.Elapsed(true);
    }

    public override void Release()
    {
        // Killing the sequence stops its callbacks from moving the Transform once the action is
        // released.
        m_sequence.Kill();

        base.Release();
    }

    public override void Stop(bool quiet = false)
    {
        m_sequence.Kill();
        base.Stop(quiet);
    }

    /// <summary>
    /// Reached through the sequence's OnComplete; unregisters from ITime, balancing the
    /// constructor.
    /// </summary>
    protected override void Done()
    {
        base.Done();
        m_sequence.Kill();

        ObserversManager<ITime>.Remove(this);
    }

    public void OnPause()
    {
        if (m_sequence != null)
            m_sequence.Pause();
    }

    public void OnResume()
    {
        if (m_sequence != null)
            m_sequence.Play();
    }

    /// <summary>
    /// timeSpeed replaces the scale outright; speedType is not used.
    /// </summary>
    public void TimeSpeedHasBeenChanged(SpeedType speedType, float timeSpeed)
    {
        if (m_sequence != null)
            m_sequence.timeScale = timeSpeed;
    }
}
}
