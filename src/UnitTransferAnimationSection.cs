/*
 * Moves units along a two-leg path built from local offsets. A take moves by m_offset1 and then by
 * m_offset2, ending at their sum, which is where spawned units are placed. A give moves back by
 * -m_offset2 and then by -m_offset1. Each leg gets half the duration, and the sequence jumps to
 * the time for the given progress.
 */
using System;
using DG.Tweening;
using UnityEngine;

public class UnitTransferAnimationSection : UnitTransferAnimation
{
    [SerializeField]
    public Vector3 m_offset1;
    [SerializeField]
    public Vector3 m_offset2;

    public override int MaxParallel => 2;

    public override LoadActorList<Actor>.Anim CreateGiveAnim(Actor t, float delay, Action<Actor> complete, float progress)
    {
        return new MoveAnimationSection(-m_offset2, -m_offset1, t, delay, m_settings.giveDuration, complete, progress);
    }

    public override LoadActorList<Actor>.Anim CreateTakeAnim(Actor t, float delay, Action<Actor> complete, float progress)
    {
        return new MoveAnimationSection(m_offset1, m_offset2, t, delay, m_settings.takeDuration, complete, progress);
    }

    public override void Load(GlobalEntity savedEntity)
    {
        base.Load(savedEntity);
    }

    public class MoveAnimationSection : LoadActorList<Actor>.Anim
    {
        public MoveAnimationSection(Vector3 first, Vector3 second, Actor unit, float delay, float duration, Action<Actor> callback, float progress) : base(unit, delay, duration, callback)
        {
            float goTo = (delay + duration) * progress;

            Sequence sequence = DOTween.Sequence();

            float left = duration;

            sequence.AppendInterval(delay > 0 ? delay : 0);
            if (goTo > delay)
            {
                sequence.AppendInterval(goTo - delay);
                left -= goTo - delay;
            }

            // Worked case: duration 2, delay 0 and progress 0.25 give goTo 0.5 and left 1.5. The
            // first leg runs 0.5 s and the second 1 s, and both still move by their full offsets
            // because the moves are relative. Past the midpoint, the first leg is dropped.
            if (left > duration / 2)
            {
                sequence.Append(unit.transform.DOBlendableLocalMoveBy(first, left - (duration / 2)).SetEase(Ease.Linear));
                left = duration / 2;
            }
            if (left > 0)
            {
                sequence.Append(unit.transform.DOBlendableLocalMoveBy(second, left).SetEase(Ease.Linear));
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
            // Complete(true) also fires the appended callback when skipping to the end.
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

	protected override void OnUnitSpawned(Actor unit)
	{
		unit.transform.SetParent(transform, true);
		var r = unit.transform.localRotation;
		// Multiplying on the right turns the unit -90 degrees about its own local x axis.
		r *= Quaternion.Euler(-90, 0, 0);
		unit.transform.localRotation = r;
        unit.transform.localPosition = m_offset2 + m_offset1;
	}

	public void OnDrawGizmos()
	{
		// Marks the path's midpoint and end in world space. The offsets are rotated by this
		// transform but not scaled.
		Gizmos.DrawCube(transform.position + transform.rotation * m_offset1, Vector3.one * 0.1f);
		Gizmos.DrawCube(transform.position + transform.rotation * (m_offset1 + m_offset2), Vector3.one * 0.1f);
	}
}
