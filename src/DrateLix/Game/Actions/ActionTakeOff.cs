/*
 * Plays an airliner's take-off as a DOTween sequence over the per-type take-off maneuvers from the
 * landing/take-off settings. Run places points along the take-off direction from the start point
 * and gives each segment a duration from its length and average speed. Each tween offsets the
 * airliner so its touchdown point rides the path, and the sequence is seeked to the elapsed time
 * saved in the entity. Completing the sequence calls Done, which unregisters the ITime observer
 * added in the constructor. Update keeps the elapsed time in the entity so a reloaded take-off
 * resumes in place, and the ITime callbacks pause, resume or rescale the sequence.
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
    public class ActionTakeOff : Action, ITime
    {
        [Serializable]
        public class ActionTakeOffEntity : ActionEntity
        {
            public SerializableVector3 takeOffStartPoint;
            public SerializableVector3 takeOffDirection;

            /// <summary>
            /// Written on every Update and read back by Run.
            /// </summary>
            public float mainSequenceElapsed;

            public ActionTakeOffEntity(Vector3 takeOffStartPoint,  Vector3 takeOffDirection)
            {
            
                this.takeOffStartPoint = (SerializableVector3) takeOffStartPoint;
                this.takeOffDirection = (SerializableVector3) takeOffDirection;
            }
        }

        private ActionTakeOffEntity m_entity => GetEntity<ActionTakeOffEntity>();
        
        private Transform m_target;
        private Vector3 m_takeOffDirection;
        private Tween m_sequence;

        public static ActionTakeOff Create(Transform target, ActionTakeOffEntity entity)
        {
            return new ActionTakeOff(target, entity);
        }

        public ActionTakeOff(Transform target, ActionTakeOffEntity entity):base(entity)
        {
            m_target = target;
            m_takeOffDirection = (Vector3) m_entity.takeOffDirection;
            // Only normalized, with y kept; Run overwrites each point's y with the maneuver
            // height, so a tilted direction spaces points less than Dest along the ground.
            m_takeOffDirection.Normalize();
            m_sequence = null;
            // Paired with the removal in Done.
            ObserversManager<ITime>.Add(this);
        }

        public override void Run()
        {
            base.Run();

            TimeManager timeManager = DependencyResolver.Get<TimeManager>();

            Airliner airliner = m_target.GetComponent<Airliner>();
            Settings.AirplaneSettings airplaneSettings = airliner.airplaneSettings;

            Settings.AirplaneLandingTakeOffSettings settings =
                DependencyResolver.Get<Settings.AirplaneLandingTakeOffSettings>();

            List<Settings.AirplaneLandingTakeOffSettings.AirplaneManeuver> maneuvers =
                settings.TakeOffForAirplaneType(airplaneSettings.airplaneType);


            int numManeuvers = maneuvers.Count;
            // Subtracted after rotation in each tween, so the airliner's touchdown point rather
            // than its origin follows the path.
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

            Sequence mainSequence =
                DOTween.Sequence().SetEase(Ease.Linear).OnComplete(() => { Done(); });

            for (int i = 0; i < trajectorPoints.Length; i++)
            {
                trajectorPoints[i] = (Vector3) (m_entity.takeOffStartPoint) + m_takeOffDirection * destinations[i];
                trajectorPoints[i].y = heights[i];

                if (i > 0)
                {
                    Debug.DrawLine(trajectorPoints[i-1], trajectorPoints[i], Color.cyan, 15);
                    
                    // Segment time is its length over the mean speed. Dest 0→300, height 0→0 and
                    // speeds 0→60 at realSecondDuration 1 give averageSpeed 30 and inTime 10 s;
                    // tweenAcceleration is (0 − 60) / 30 = −2.
                    float distance = new Vector2(destinations[i-1] - destinations[i],heights[i-1] - heights[i]).magnitude;
                    float averageSpeed = (aircraftSpeeds[i-1] + aircraftSpeeds[i]) * realSecondDuration / 2f;
                
                    float inTime = distance / averageSpeed;
                    float acceleration = (aircraftSpeeds[i-1] - aircraftSpeeds[i]) * realSecondDuration;
                    float tweenAcceleration = acceleration / averageSpeed;
                   
                    // Copies the loop index so each closure keeps its own segment.
                    var segmentIndex = i;
                    
                    Tween tw = DOTween.To(v =>
                                          {
                                              var prog = UpdateProgressForAcceleration(tweenAcceleration, v);
                                              
                                              m_target.localPosition = Vector3.Lerp(
                                              trajectorPoints[segmentIndex - 1],
                                              trajectorPoints[segmentIndex], prog);

                                              // Only the pitch is replaced; the heading comes from
                                              // the LookAt done before playback.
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


            m_sequence = mainSequence;

            m_target.position = trajectorPoints[0];
            // Faces the second point, which requires at least two maneuvers.
            m_target.LookAt(trajectorPoints[1]);
            m_sequence.timeScale = TimeManager.timeScale;

            // A saved elapsed time past the end is moved to 0.1 s before it, so the sequence still
            // has a moment left to play through to OnComplete and Done.
            if (m_sequence.Duration(true) < m_entity.mainSequenceElapsed)
                m_sequence.Goto(m_sequence.Duration(true) - 0.1f, false);
            else
                m_sequence.Goto(m_entity.mainSequenceElapsed, false);

            if (TimeManager.isPaused)
                m_sequence.Pause();
            else
                m_sequence.Play();
        }

        /// <summary>
        /// Same progress curve as the landing: endpoints stay fixed and the rate runs from 1 + a/2
        /// to 1 − a/2. With a = −2 that is 0 to 2, so a segment that speeds up starts slow and ends
        /// fast.
        /// </summary>
        private float UpdateProgressForAcceleration(float tweenAcceleration, float v)
        {
            float elementChanged = (v - 0.5f) * 2f;
            float s = (1f - elementChanged * elementChanged) / 2f;

            return v + tweenAcceleration * 0.25f * s;
        }

        public override void Release()
        {
            // Clearing the field after killing makes the ITime callbacks skip the dead sequence.
            if (m_sequence != null)
            {
                m_sequence.Kill();
                m_sequence = null;
            }

            base.Release();
        }

        public override void Update()
        {
            base.Update();

            m_entity.mainSequenceElapsed = m_sequence.Elapsed(true);
        }

        /// <summary>
        /// Reached from OnComplete, so the sequence has already finished and is not killed here.
        /// </summary>
        protected override void Done()
        {
            base.Done();

            ObserversManager<ITime>.Remove(this);
        }

        public override void Stop(bool quiet = false)
        {
            // base.Stop runs before the sequence is killed.
            base.Stop(quiet);
            m_sequence.Kill();
        }

        public void OnPause()
        {
            if (m_sequence!=null)
                m_sequence.Pause();
        }

        public void OnResume()
        {
            if (m_sequence!=null)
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
