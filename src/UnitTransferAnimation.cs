/*
 * Moves actors between in, hold and out containers with DOTween sequences, and keeps the list of
 * actors currently held, which it saves as actor ids. Take animations carry a unit from the in
 * container to the hold container over takeDuration. Give animations carry it to the out container
 * over giveDuration, and SetReceiver can redirect that container to another instance's in
 * container. Add, Spawn and Remove keep the held list and the parenting in step, and Load restores
 * the list from saved ids through ActorsManager.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using DrateLix.Game;
using DrateLix.Utilities;
using UnityEngine;

public class UnitTransferAnimation : MonoBehaviour, ISavable
{
    [SerializeField] public Transform m_containerIn;
    [SerializeField] public Transform m_containerHold;
    [SerializeField] public Transform m_containerOut;
    public bool reversed = false;
    public LoadActor.Settings m_settings;

    protected Transform m_containerHoldInternal;
    protected Transform m_containerInInternal;
    protected Transform m_containerOutInternal;

    /// <summary>
    /// Any unset container falls back to this object's transform. The internal copies let
    /// SetReceiver redirect output without losing the configured out container.
    /// </summary>
    void Awake()
    {
        if (m_containerIn == null)
            m_containerIn = this.transform;
        if (m_containerHold == null)
            m_containerHold = this.transform;
        if (m_containerOut == null)
            m_containerOut = this.transform;
        m_containerInInternal = m_containerIn;
        m_containerHoldInternal = m_containerHold;
        m_containerOutInternal = m_containerOut;
    }

    public class MoveAnimation : LoadActorList<Actor>.Anim
    {
        private Tween m_tween;
        public MoveAnimation(Transform from, Transform to, Actor unit, float delay, float duration, Action<Actor> callback, float progress)
           : base(unit, delay, duration,
               callback)
        {
            // The sequence waits the delay, with negatives treated as 0, and can first parent the
            // unit to from. It then tweens the unit to the position of to, and finally parents it
            // to to and invokes the callback.
            var seq = DOTween.Sequence();
            seq.SetDelay( delay > 0 ? delay : 0);
            if (from != null)
            {
                seq.AppendCallback(() =>
                {
                    unit.transform.SetParent(from);
                });
            }

            // to.position is read once here, so if the target container moves later, the unit
            // still travels to the old spot before it is reparented.
            seq.Append(unit.transform.DOMove(to.position, duration));
            seq.AppendCallback(() =>
            {
                unit.transform.SetParent(to);
                callback(unit);
            });
            m_tween = seq;
        }

        public override void Play()
        {
            m_tween.Play();
        }


        public override void Stop()
        {
            // Complete with withCallbacks jumps to the end and still fires the Sequence's internal
            // callbacks, so the reparent and completion callback above run.
            m_tween.Complete(true);
        }

        /// <summary>
        /// Reports DOTween's elapsed time rather than the base ratio of time to duration.
        /// </summary>
        public override float progress
        {
            get
            {
                return m_tween.Elapsed(true);
            }
        }

        /// <summary>
        /// Finishing still depends on the base time advanced by Update, not on the tween's own
        /// clock.
        /// </summary>
        public override bool isFinished()
        {
            return base.isFinished();
        }
    }

    /// <summary>
    /// Passing a receiver sends given units into the receiver's in container; passing null restores
    /// this object's own out container.
    /// </summary>
    public void SetReceiver(UnitTransferAnimation receiver)
    {
        if (receiver != null)
        {
            m_containerOutInternal = receiver.m_containerInInternal;
        }
        else
        {
            m_containerOutInternal = m_containerOut;
        }
    }

    public virtual LoadActorList<Actor>.Anim CreateGiveAnim(Actor t, float delay, Action<Actor> complete, float progress)
    {
        // A null from leaves the unit's parent unchanged until the move ends.
        return new MoveAnimation(null, m_containerOutInternal, t, delay, m_settings.giveDuration, complete, progress);
    }

    public virtual LoadActorList<Actor>.Anim CreateTakeAnim(Actor t, float delay, Action<Actor> complete, float progress)
    {
        return new MoveAnimation(m_containerInInternal, m_containerHoldInternal, t, delay, m_settings.takeDuration, complete, progress);
    }
    /// <summary>
    /// Actors currently held. Add, Spawn and Remove keep this list in step with the parenting, and
    /// Save writes it out.
    /// </summary>
    private List<Actor> m_holding = new List<Actor>();
    public int holdingUnits => m_holding.Count;
    public virtual int MaxParallel => 1;

    /// <summary>
    /// Add and Spawn keep the unit's world position when reparenting into the hold container,
    /// whereas AddToHoldContainer, used when restoring a save, keeps the local position.
    /// </summary>
    protected virtual void OnUnitAdded(Actor unit)
    {
        unit.transform.SetParent(m_containerHoldInternal, true);
    }

    protected virtual void OnUnitSpawned(Actor unit)
    {
        unit.transform.SetParent(m_containerHoldInternal, true);
    }

    protected virtual void OnUnitRemoved(Actor unit)
    {
    }

    public string savableName => this.GetType().ToString();

    public void Remove(Actor unit)
    {
        m_holding.Remove(unit);
        OnUnitRemoved(unit);
    }

    public void Spawn(Actor unit)
    {
        m_holding.Add(unit);
        OnUnitSpawned(unit);
    }

    public void Add(Actor unit)
    {
        m_holding.Add(unit);
        OnUnitAdded(unit);
    }

    /// <summary>
    /// An index past the end is logged, and the list indexer then throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    public Actor GetAt(int i)
    {
        if (i >= m_holding.Count)
        {
            Debug.LogError("holding less than " + i + "units");
        }

        return m_holding[i];
    }

    protected virtual void AddToHoldContainer(Actor actor)
    {
        actor.transform.SetParent(m_containerHoldInternal, false);
    }

    public void Create()
    {
    }

    public virtual GlobalEntity Save()
    {
        return new UnitTransferAnimationEntity(this);
    }

    [Serializable]
    protected class UnitTransferAnimationEntity : GlobalEntity
    {
        /// <summary>
        /// Held actors are saved as entity ids in holding order and resolved back through
        /// ActorsManager on load.
        /// </summary>
        private List<ulong> m_elements = new List<ulong>();
        public UnitTransferAnimationEntity(UnitTransferAnimation target)
        {
            foreach (var actor in target.m_holding)
            {
                m_elements.Add(actor.entity.id);
            }
        }

        /// <summary>
        /// Appends to the existing held list rather than replacing it, and parents each actor while
        /// keeping its local position.
        /// </summary>
        public virtual void Apply(UnitTransferAnimation target)
        {
            foreach (var elementId in m_elements)
            {
                var actor = ActorsManager.Get(elementId);
                target.m_holding.Add(actor);
                target.AddToHoldContainer(actor);
            }
        }
    }

    public void Loaded(GlobalEntity savedEntity)
    {
    }

    public ISavableBehaviorPolicy behaviorPolicy => ISavableBehaviorPolicy.Default;
    public virtual void Load(GlobalEntity savedEntity)
    {
        (savedEntity as UnitTransferAnimationEntity).Apply(this);
    }
}
