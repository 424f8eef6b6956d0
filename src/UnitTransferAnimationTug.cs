/*
 * Transfers luggage containers with a baggage tug. A take first brings the unit to a fixed local
 * spot, then drives this object forward 3 units. A give drives forward first, then moves the unit
 * to the out container. Each half of the duration holds one leg. On resume, skipped time is taken
 * from each leg in order, and the drive distance shrinks by the same share. Spawn, add and remove
 * events are passed to the AirfieldBaggageTug set in the inspector.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using DrateLix.Game.Staff;

public class UnitTransferAnimationTug : UnitTransferAnimation
{
    public class MoveAnimationTakeTug : LoadActorList<Actor>.Anim
    {
        public MoveAnimationTakeTug(Transform parent, Transform to, Actor unit, float delay, float duration, Action<Actor> callback, float progress) : base(unit, delay, duration, callback)
        {
            // Worked case: duration 4, delay 0 and progress 0.75 give goTo 3. The first skip is
            // capped at the 2 s unit leg, which leaves that leg 0 s. The second skip is 1 s, so
            // the drive covers 3 × (1 − 1/2) = 1.5 units in the last 1 s, and Goto(3) lands at its
            // start.
            float goTo = (delay + duration) * progress;

            float left = duration;

            float left1 = left / 2;
            float left2 = left1;
            float left3 = left - left1;
            float left4 = left3;
            float distance = 3f;

            Sequence sequence = DOTween.Sequence();

            sequence.AppendInterval(delay > 0 ? delay : 0);

            if (goTo > delay)
            {
                float interval = Mathf.Min(goTo - delay, left3);
                sequence.AppendInterval(interval);
                left4 = left3 - interval;
            }

            sequence.Append(unit.transform.DOLocalMove(new Vector3(-1.8f, 0f, 0.475f), left4));


            // localEulerAngles.y comes back in the range 0 to 360, so a value above 180 means a
            // negative yaw. That case gets the mirrored target rotation (90, -90, -90).
            if (unit.transform.localEulerAngles.y > 180f)
            {
                sequence.Join(unit.transform.DOLocalRotate(new Vector3(90, -90, -90), left4));
            }
            else
            {
                sequence.Join(unit.transform.DOLocalRotate(new Vector3(90, 90, 90), left4));
            }

            if (goTo > delay + left3)
            {
                float interval = Mathf.Min(goTo - delay - left3, left / 2);
                sequence.AppendInterval(interval);
                distance *= 1 - ((interval) / (left / 2));
                left2 = left1 - interval;
            }

            // At full progress the distance reaches 0 and the drive leg is left out.
            if (distance > 0)
            {
                // forward is read once, when the animation is built, so the drive keeps the
                // heading from that moment. The move is blendable, so it combines with other
                // blendable moves on the same transform.
                sequence.Append(parent.transform.DOBlendableMoveBy(parent.transform.forward * distance, left2).SetEase(Ease.Linear));
            }
            sequence.AppendCallback(() =>
            {
                callback.Invoke(unit);
            });

            m_tween = sequence.SetEase(Ease.Linear);

            m_tween.Goto(goTo);
        }

        public override void Play()
        {
            m_tween.Play();
        }

        public override void Stop()
        {
            m_tween.Complete(true);
        }

        public override void SetScale(float scale)
        {
            m_tween.timeScale = scale;
        }

        public override float progress
        {
            get
            {
                if (!m_tween.IsComplete())
                    return (m_tween.Elapsed() + m_tween.Delay()) / (m_tween.Duration() + m_tween.Delay());
                return 1;
            }
        }

        public override bool isFinished()
        {
            return base.isFinished();
        }

        private Tween m_tween;
    }

    public class MoveAnimationGiveTug : LoadActorList<Actor>.Anim
    {
        public MoveAnimationGiveTug(Transform parent, Transform to, Actor unit, float delay, float duration, Action<Actor> callback, float progress) : base(unit, delay, duration, callback)
        {
            // Worked case: duration 4, delay 0 and progress 0.25 give goTo 1. The 1 s skip leaves
            // a 1 s drive of 1.5 units. The 2 s unit move to to.position is untouched because goTo
            // has not passed the half.
            float goTo = (delay + duration) * progress;

            float left = duration;

            float left1 = left / 2;
            float left2 = left1;
            float left3 = left - left1;
            float left4 = left3;
            float distance = 3f;

            Sequence sequence = DOTween.Sequence();

            sequence.AppendInterval(delay > 0 ? delay : 0);
            if (goTo > delay)
            {
                float interval = Mathf.Min(goTo - delay, left / 2);
                sequence.AppendInterval(interval);
                distance *= 1 - ((interval) / (left / 2));
                left2 = left1 - interval;
            }

            if (distance > 0)
            {
                sequence.Append(parent.transform.DOBlendableMoveBy(parent.transform.forward * distance, left2).SetEase(Ease.Linear));
            }
            if (goTo > delay + left1)
            {
                // This skip only counts time beyond the drive half, capped at the unit leg.
                float interval = Mathf.Min(goTo - delay - left / 2, left3);
                sequence.AppendInterval(interval);
                left4 = left3 - interval;
            }

            sequence.Append(unit.transform.DOMove(to.position, left4).SetEase(Ease.Linear));
            sequence.AppendCallback(() =>
            {
                callback.Invoke(unit);
            });

            m_tween = sequence.SetEase(Ease.Linear);

            m_tween.Goto(goTo);
        }

        public override void Play()
        {
            m_tween.Play();
        }

        public override void Stop()
        {
            m_tween.Complete(true);
        }

        public override void SetScale(float scale)
        {
            m_tween.timeScale = scale;
        }

        public override float progress
        {
            get
            {
                if (!m_tween.IsComplete())
                    return (m_tween.Elapsed() + m_tween.Delay()) / (m_tween.Duration() + m_tween.Delay());
                return 1;
            }
        }

        public override bool isFinished()
        {
            return base.isFinished();
        }

        private Tween m_tween;
    }

    [SerializeField]
    private AirfieldBaggageTug m_parentTug;

    private int m_index;
    private Dictionary<ulong, int> m_actorContainerIndex = new Dictionary<ulong, int>();

    public override int MaxParallel => 1;

    public override LoadActorList<Actor>.Anim CreateGiveAnim(Actor t, float delay, Action<Actor> complete, float progress)
    {
        return new MoveAnimationGiveTug(transform, m_containerOutInternal, t, delay, m_settings.giveDuration, complete, progress);
    }

    public override LoadActorList<Actor>.Anim CreateTakeAnim(Actor t, float delay, Action<Actor> complete, float progress)
    {
        return new MoveAnimationTakeTug(transform, m_containerInInternal, t, delay, m_settings.giveDuration, complete, progress);
    }

	protected override void OnUnitSpawned(Actor unit)
	{
		// The as cast gives null for an actor that is not a LuggageContainer.
		m_parentTug.SpawnULD(unit as LuggageContainer);
	}

	protected override void OnUnitAdded(Actor unit)
    {
		m_parentTug.AddULD(unit as LuggageContainer);
	}

	protected override void OnUnitRemoved(Actor unit)
    {
		m_parentTug.RemoveULD(unit as LuggageContainer);
	}
}
