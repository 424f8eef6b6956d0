/*
 * Moves one piece of luggage along a baggage belt with DOTween. It travels an entry curve, falls
 * onto the circular belt, then loops around it indefinitely. The constructor wraps the luggage in
 * a new container under its old parent and builds two paused tweens: the entry-and-fall sequence
 * and the looping circle tween, which the sequence starts when it completes. Both tweens write a
 * shared 0-to-1 progress through SetProgress, which uses the state to pick the curve.
 * SetPercentageForCallback schedules listener calls before and at a point on the circle, and all
 * tweens follow the game time scale as an ITime observer.
 */
using BansheeGz.BGSpline.Components;
using BansheeGz.BGSpline.Curve;
using DG.Tweening;
using DrateLix;
using DrateLix.Time;
using DrateLix.Utilities;
using UnityEngine;

public class LuggageAnimation : DrateLix.Object, ITime
{
    [System.Serializable]
    public struct Settings
    {
        public BGCcMath enterBeltPath;
        public Transform beltInclanation;
        public BGCcMath circleBeltPath;
        public float fallDuration;
        public AnimationCurve fallAnimationCurve;
        public AnimationCurve fallAnimationRotationCurve;

        public Vector3 circleBeltRotation;
        public Vector3 fallInitialRotation;      

        /// <summary>
        /// Durations are these curve lengths divided by belt speed: a 6-unit entry curve at speed 2
        /// takes 3 seconds.
        /// </summary>
        public float EnteringDistance { get { return enterBeltPath.GetDistance(); } }

        public float CircleDistance { get { return circleBeltPath.GetDistance(); } }
    }

    public enum State
    {
        Error,
        Enter,
        Fall,
        Circle
    }

    public interface IListener
    {
        void PercentageAlmostReached(ulong context);
        void PercentageReached(ulong context);
    }

    [System.Serializable]
    public class SavedState
    {
        public State state;
        public float circleElapsed;
        public float totalElapsed;
    }
    public SavedState Save()
    {
        SavedState state = new SavedState();
        state.state = m_state;
        state.totalElapsed = m_tween.Elapsed();
        state.circleElapsed = m_circleTween.Elapsed();

        return state;
    }

    public void Load(SavedState newState)
    {
        m_state = newState.state;
        // Before circling, the sequence's elapsed time fixes the position; once circling, only the
        // loop tween's time does.
        if (m_state != State.Circle)
        {
            m_tween.Goto(newState.totalElapsed);           
        }
        else
        {
            m_circleTween.Goto(newState.circleElapsed);
        }
    }

    public LuggageAnimation(GameObject luggage, Settings settings, float beltSpeed, IListener listener)
    {
        m_settings = settings;
        m_beltSpeed = beltSpeed;
        m_luggage = luggage.GetComponent<TransferableObject>();
        m_listener = listener;

        // The container takes the luggage's former place, and all movement below is applied to the
        // container's local transform, not to the luggage.
        Transform oldParent = luggage.transform.parent;
        m_container = new GameObject("Luggage container");
        m_container.transform.SetParent(oldParent);
        m_container.transform.localPosition = Vector3.zero;

        m_luggage.PlaceSelfOnBelt(m_container.transform);

        float enteringDistance = m_settings.EnteringDistance;
        float enteringDuration = enteringDistance / m_beltSpeed;

        float circleDistance = m_settings.CircleDistance;
        float circleDuration = circleDistance / m_beltSpeed;

        // Sets Enter and runs the entry tween. Over fallDuration it then turns to face the
        // circle's starting tangent while moving to the first circle point, and the move's OnStart
        // switches to Fall. On completion the circle tween takes over.
        m_tween = DOTween.Sequence()
            .AppendCallback(() => { SetState(State.Enter); })
            .Append(CreateEnteringAnimation(enteringDuration))
            .Append(m_container.transform.DOLocalRotateQuaternion(Quaternion.LookRotation(m_settings.circleBeltPath.CalcByDistanceRatio(BGCurveBaseMath.Field.Tangent, 0f, true), Vector3.up) * Quaternion.Euler(m_settings.circleBeltRotation), m_settings.fallDuration).SetEase(m_settings.fallAnimationRotationCurve))
            .Join(m_container.transform.DOLocalMove(GetBeginingCirclePosition(), m_settings.fallDuration).SetEase(m_settings.fallAnimationCurve).OnStart(() => { SetState(State.Fall); }))            
            .OnComplete(() => { m_circleTween.Play(); });

        m_circleTween = CreateCircleAnimation(circleDuration);
        m_circleTween.Pause();

        m_tween.Pause();

        // Matches the current game speed; later changes arrive through TimeSpeedHasBeenChanged.
        m_tween.timeScale = DrateLix.Time.TimeManager.timeScale;
        ObserversManager<ITime>.Add(this);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        ObserversManager<ITime>.Remove(this);
    }

    public void Play()
    {
        if(m_state != State.Circle)
            m_tween.Play();
        else
            m_circleTween.Play();

        if(m_callbackTween != null)
            m_callbackTween.Play();
    }

    public void Pause()
    {
        if(m_state != State.Circle)
            m_tween.Pause();
        else
            m_circleTween.Pause();

        if(m_callbackTween != null)
            m_callbackTween.Pause();
    }

    public void Kill()
    {
        m_tween.Kill();
        m_tween.Kill();
        m_circleTween.Kill();
        if(m_callbackTween != null)
            m_callbackTween.Kill();

        UnityEngine.Object.Destroy(m_container);
    }

    /// <summary>
    /// PrepareListener fires duration seconds before the target point and NotifyListener fires at
    /// it; if the point is closer than duration, one full lap is added first. Example: target 1
    /// second away, duration 2, lap 10 gives 11, so prepare at 9 and notify at 11. m_callbackTween
    /// then refers to this sequence.
    /// </summary>
    public void SetPercentageForCallback(float percentage, ulong context, float duration)
    {
        m_callbackContext = context;
        float interval = GetIntervalFromCirclePercentage(percentage);

        Sequence callbackSequence = DOTween.Sequence();
        if (interval < duration)
        {
            interval += m_circleTween.Duration(false);
        }

        callbackSequence.AppendInterval(interval - duration);
        callbackSequence.AppendCallback(PrepareListener);
        callbackSequence.AppendInterval(duration);
        callbackSequence.AppendCallback(NotifyListener);

        // Created paused when the luggage is paused, so a later Play resumes them together.
        if (!m_tween.IsPlaying() && !m_circleTween.IsPlaying())
        {
            callbackSequence.Pause();
        }
        
        callbackSequence.timeScale = DrateLix.Time.TimeManager.timeScale;

        m_callbackTween = callbackSequence;
    }

    private void PrepareListener()
    {
        m_listener.PercentageAlmostReached(m_callbackContext);
    }

    private void NotifyListener()
    {
        m_listener.PercentageReached(m_callbackContext);
    }

    private Tween CreateEnteringAnimation(float duration)
    {
        Tween tween = DOTween.To(() => m_progress, x => SetProgress(x), 1.0f, duration).SetEase(Ease.Linear).OnStart(() => { SetState(State.Enter); });
        return tween;
    }

    private Tween CreateCircleAnimation(float duration)
    {
        Tween tween = DOTween.To(() => m_progress, x => SetProgress(x), 1.0f, duration).SetLoops(int.MaxValue).OnStart(() => { SetState(State.Circle); }).SetEase(Ease.Linear);
        tween.timeScale = DrateLix.Time.TimeManager.timeScale;
        return tween;
    }

    /// <summary>
    /// Seconds from now until the luggage reaches the given fraction of the circle. Before
    /// circling, it adds entry and fall time to that fraction of a lap and subtracts time already
    /// elapsed in the sequence. While circling it wraps around: at 0.8 with target 0.3 and a
    /// 10-second lap, that is (1 - 0.5) * 10 = 5 seconds.
    /// </summary>
    private float GetIntervalFromCirclePercentage(float percentage)
    {
        float interval  = 0.0f;
        float circleDuration = m_circleTween.Duration(false);
        float prepareDuration = m_settings.fallDuration + m_settings.EnteringDistance / m_beltSpeed;
       
        if(m_state != State.Circle)
        {
            interval = prepareDuration + circleDuration * percentage - m_tween.Elapsed(true);         
        }
        else if(m_state == State.Circle)
        {
            float curPercentage = m_circleTween.ElapsedPercentage(false);           
            if (curPercentage > percentage)
            {
                interval = (1.0f - (curPercentage - percentage)) * circleDuration;
            }
            else
            {
                interval = (percentage - curPercentage) * circleDuration;
            }
        }
        return interval;
    }

    /// <summary>
    /// Progress resets to 0 on every state change so the next curve starts at its beginning; Fall
    /// also snaps to the initial fall rotation, and Circle to the first circle point.
    /// </summary>
    private void SetState(State state)
    {
        switch(state)
        {
            case State.Enter:
                m_luggage.Show(true);
                break;

            case State.Fall:
                m_luggage.Show(true);
                m_container.transform.localRotation = Quaternion.Euler(m_settings.fallInitialRotation);
                break;

            case State.Circle:
                m_luggage.Show(true);
                m_container.transform.localPosition = GetBeginingCirclePosition();
                break;
        }

        m_state = state;
        m_progress = 0.0f;
    }

    /// <summary>
    /// Places the container on the current state's curve at the progress ratio and turns it along
    /// the tangent; in any other state it logs the state.
    /// </summary>
    private void SetProgress(float value)
    {
        m_progress = value;

        Vector3 direction = Vector3.zero;
        Vector3 pos = Vector3.zero;
        switch(m_state)
        {
            case State.Enter:
               pos = m_settings.enterBeltPath.CalcPositionAndTangentByDistanceRatio(m_progress, out direction, true);
               m_container.transform.localRotation = Quaternion.LookRotation(direction);             
                break;

            case State.Circle:
                pos = m_settings.circleBeltPath.CalcPositionAndTangentByDistanceRatio(m_progress, out direction, true);
                m_container.transform.localRotation = Quaternion.LookRotation(direction) * Quaternion.Euler(m_settings.circleBeltRotation);                
                break;

            default:
                Debug.Log("set progress for the wrong state: " + m_state);
                break;
        }

        m_container.transform.localPosition = pos;
    }

    /// <summary>
    /// First control point of the circle curve in local space, where the fall ends and the loop
    /// begins.
    /// </summary>
    private Vector3 GetBeginingCirclePosition()
    {
        var points = m_settings.circleBeltPath.Curve.Points;
        return points[0].PositionLocal;
    }

    public void OnPause()
    {

    }

    public void OnResume()
    {

    }

    /// <summary>
    /// Applies the new speed to all three tweens so entry, loop and callback timing stay in step.
    /// </summary>
    public void TimeSpeedHasBeenChanged(SpeedType speedType, float timeSpeed)
    {
        if (m_tween != null)
        {
            m_tween.timeScale = timeSpeed;
        }

        if (m_circleTween != null)
        {
            m_circleTween.timeScale = timeSpeed;
        }

        if (m_callbackTween != null)
        {
            m_callbackTween.timeScale = timeSpeed;
        }
    }
    

    private Tween m_tween;
    private Tween m_circleTween;
    private Tween m_callbackTween;
    private IBeltObject m_luggage;
    private GameObject m_container;
    private Settings m_settings;
    private float m_beltSpeed;
    private IListener m_listener;
    private State m_state;
    private float m_progress;
    private ulong m_callbackContext;
   
}
