/*
 * Moves units between this object and two hold containers with DOTween. Each added unit alternates
 * between the containers and is oriented by its slot. Each animation builds a sequence of delay,
 * skip interval, move and completion callback, then jumps to the time matching the given progress,
 * so a restored animation resumes part-way. The slot map and next slot go into the save entity and
 * come back through Apply. reversed swaps which container slot 0 uses and which internal container
 * give animations head for.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;

public class UnitTransferAnimationLoader : UnitTransferAnimation
{
    public class MoveAnimationLoaderGive : LoadActorList<Actor>.Anim
    {
        public MoveAnimationLoaderGive(Transform parent, Transform to, Actor unit, float delay, float duration, Action<Actor> callback, float progress) : base(unit, delay, duration, callback)
        {
            // Worked case: delay 1, duration 2 and progress 0.5 give goTo 1.5. The sequence
            // becomes a 1 s delay, a 0.5 s skip and a 1.5 s move, and Goto(1.5) lands at the start
            // of the move. The unit then covers the rest of the way in the remaining time,
            // starting from where it stands.
            float goTo = (delay + duration) * progress;

            Sequence sequence = DOTween.Sequence();

            float left = duration;

            sequence.AppendInterval(delay > 0 ? delay : 0);

            // While goTo is still inside the delay, no skip is added, the move keeps its full
            // duration, and Goto lands inside the delay.
            if (goTo > delay)
            {
                sequence.AppendInterval(goTo - delay);
                left -= goTo - delay;
            }

            sequence.Append(unit.transform.DOMove(to.position, left));
            sequence.AppendCallback(() =>
            {
                callback.Invoke(unit);
            });

            m_tween = sequence;

            m_tween.Goto(goTo);
        }

        public override void Play()
        {
            m_tween.Play();
        }

        public override void Stop()
        {
            m_tween.Complete();
        }

        public override void SetScale(float scale)
        {
            m_tween.timeScale = scale;
        }

        public override float progress
        {
            get
            {
                // Elapsed time plus any tween delay over the total, or 1 once complete.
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
    public Transform m_container1;
    [SerializeField]
    public Transform m_container2;
    private int m_index;
    /// <summary>
    /// Maps an actor's entity id to its slot, 0 or 1. GetContainerFor throws KeyNotFoundException
    /// for an id that is not in the map, so an actor must be added, or the map loaded, before a
    /// take animation or a hold-container move.
    /// </summary>
    private Dictionary<ulong, int> m_actorContainerIndex = new Dictionary<ulong, int>();

    public override int MaxParallel => 2;

    public override LoadActorList<Actor>.Anim CreateGiveAnim(Actor a, float delay, Action<Actor> complete, float progress)
    {
        if (reversed)
        {
            return new MoveAnimationLoaderGive(transform, m_containerInInternal, a, delay, m_settings.giveDuration, complete, progress);
        }
        else
        {
            return new MoveAnimationLoaderGive(transform, m_containerOutInternal, a, delay, m_settings.giveDuration, complete, progress);
        }
    }

    public override LoadActorList<Actor>.Anim CreateTakeAnim(Actor a, float delay, Action<Actor> complete, float progress)
    {
        return new MoveAnimationLoader(m_containerInInternal, GetContainerFor(a), a, delay, m_settings.takeDuration, complete, progress);
    }

	protected override void OnUnitAdded(Actor actor)
	{
        m_actorContainerIndex[actor.entity.id] = m_index;
		actor.transform.SetParent(GetContainerFor(actor));
		// Slots 0 and 1 get mirrored x rotations, -90 and 90.
		actor.transform.localEulerAngles = m_index == 0 ? new Vector3(-90, 90, 90) : new Vector3(90, 90, 90);
		m_index++;
		// The next slot cycles 0, 1, 0, 1 across additions.
		if (m_index > 1)
			m_index = 0;

    }

    protected override void OnUnitRemoved(Actor actor)
    {
        m_actorContainerIndex.Remove(actor.entity.id);
        // Once no actor remains, the cycle restarts at slot 0.
        if (m_actorContainerIndex.Count == 0)
            m_index = 0;
    }

    protected override void AddToHoldContainer(Actor actor)
	{
		actor.transform.SetParent(GetContainerFor(actor), false);
	}

	private Transform GetContainerFor(Actor actor)
	{
        if (reversed)
            return m_actorContainerIndex[actor.entity.id] == 0 ? m_container2 : m_container1;
        else
            return m_actorContainerIndex[actor.entity.id] == 0 ? m_container1 : m_container2;
	}

    public override GlobalEntity Save()
    {
        return new UnitTransferAnimationLoaderEntity(this);
    }

    [Serializable]
    protected class UnitTransferAnimationLoaderEntity : UnitTransferAnimationEntity
    {
        public UnitTransferAnimationLoaderEntity(UnitTransferAnimationLoader target) : base(target)
        {
            m_index = target.m_index;
            // The entity keeps the same Dictionary instance, not a copy, and Apply hands it back
            // the same way.
            m_actorContainerIndex = target.m_actorContainerIndex;
        }

        /// <summary>
        /// Writes the slot state before base.Apply. The as cast gives null for a target that is not
        /// a UnitTransferAnimationLoader.
        /// </summary>
        public override void Apply(UnitTransferAnimation target)
        {
            (target as UnitTransferAnimationLoader).m_index = m_index;
            (target as UnitTransferAnimationLoader).m_actorContainerIndex = m_actorContainerIndex;

            base.Apply(target);
        }

        private int m_index;
        private Dictionary<ulong, int> m_actorContainerIndex = new Dictionary<ulong, int>();
    }

	public class MoveAnimationLoader : LoadActorList<Actor>.Anim
	{
		public MoveAnimationLoader(Transform parent, Transform to, Actor unit, float delay, float duration, Action<Actor> callback, float progress) : base(unit, delay, duration, callback)
		{
			float goTo = (delay + duration) * progress;

			float left = duration;

			Sequence sequence = DOTween.Sequence();

			sequence.AppendInterval((delay > 0) ? delay : 0);

			if (goTo > delay)
			{
				sequence.AppendInterval(goTo - delay);
				left -= goTo - delay;
			}

			// Position and rotation run together over the same remaining time with linear easing,
			// ending at local Euler (0, 90, 90).
			sequence.Append(unit.transform.DOMove(to.position, left).SetEase(Ease.Linear));
			sequence.Join(unit.transform.DOLocalRotateQuaternion(Quaternion.Euler(0, 90, 90), left).SetEase(Ease.Linear));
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
			m_tween.Complete();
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
}
