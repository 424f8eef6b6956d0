/*
 * Moves a fixed number of units from a donor to a receiver in two animated stages. Each unit plays
 * a give animation on the donor, is then moved into the receiver's list and plays a take
 * animation; the action ends when every take has finished. Per-unit progress is stored in the
 * entity so a saved transfer resumes part way, and while running the action rescales every
 * animation when the game speed changes.
 */
using System;
using System.Collections.Generic;
using DrateLix.Game.Actions;
using DrateLix.Time;
using DrateLix.Utilities;
using UnityEngine;
using Action = DrateLix.Game.Actions.Action;

public class ActionTransferUnits : Action, ITime
{
    #region code style entity

    public new ActionTransferUnitsEntity entity => GetEntity<ActionTransferUnitsEntity>();

    [Serializable]
    public class ActionTransferUnitsEntity : ActionEntity
    {
        public int amount;
        public int given;
        /// <summary>
        /// Counts completed take animations; the action ends when this reaches amount.
        /// </summary>
        public int done;
        /// <summary>
        /// One slot per unit, all zero for a new transfer; a value of 1 marks a finished give or
        /// take.
        /// </summary>
        public float[] animationProgressGiving;
        public float[] animationProgressTaking;

        public ActionTransferUnitsEntity(int amount)
        {
            this.amount = amount;
            animationProgressGiving = new float[amount];
            animationProgressTaking = new float[amount];
        }
    }
    #endregion

    private UnitTransferAnimation m_donor;
    private UnitTransferAnimation m_receiver;

    #region creation

    public static ActionTransferUnits Create(UnitTransferAnimation donor, UnitTransferAnimation receiver, int amount)
    {
        var entity = new ActionTransferUnitsEntity(amount);
        return new ActionTransferUnits(donor, receiver, entity);
    }

    // load from save 
    public static ActionTransferUnits Create(UnitTransferAnimation donor, UnitTransferAnimation receiver, ActionTransferUnitsEntity entity)
    {
        return new ActionTransferUnits(donor, receiver, entity);
    }

    private ActionTransferUnits(UnitTransferAnimation donor, UnitTransferAnimation receiver, ActionTransferUnitsEntity entity) : base(entity)
    {
        m_donor = donor;
        m_receiver = receiver;
    }

    #endregion

    #region work

    private List<LoadActorList<Actor>.Anim> m_animationsGiving = new List<LoadActorList<Actor>.Anim>();
    private List<LoadActorList<Actor>.Anim> m_animationsTaking = new List<LoadActorList<Actor>.Anim>();
    private List<int> m_givingSlots = new List<int>();
    /// <summary>
    /// Set by CleanUp so that completion callbacks from animations still playing are ignored after
    /// Stop or Done.
    /// </summary>
    private bool m_stopped;
    public override void Run()
    {
        float delay = 0; 

        m_donor.SetReceiver(m_receiver);
        ObserversManager<ITime>.Add(this);
        m_stopped = false;

        var timeScale = TimeManager.timeScale;

        // Units still to be given are taken from the front of the donor in order, and units
        // already given from the front of the receiver.
        var donorIndex = 0;
        var receiverIndex = 0;

        // Spawn all containers to start
        for (var i = 0; i < entity.amount; i++)
        {
            var progress = entity.animationProgressGiving[i];
            // A new transfer has all zeros, so every unit starts with a give; a unit saved as 1 or
            // NaN skips straight to its take animation with the saved take progress.
            if (progress != 1 && !float.IsNaN(progress))
            {
                var actor = m_donor.GetAt(donorIndex++);

                var anim = m_donor.CreateGiveAnim(actor, delay, UnitCompletedGive, progress);
                m_animationsGiving.Add(anim);
                m_givingSlots.Add(i);
                // Gives are staggered by one delay step each, so 3 units start at delays 0, 1 and
                // 2.
                delay++;

                anim.SetScale(timeScale);
                anim.Play();
            }
            else
            {
                var actor = m_receiver.GetAt(receiverIndex++);
                GiveComplete(actor, entity.animationProgressTaking[i]);
            }
        }

        // Each unit adds one animation to one of the lists, so this is only true when amount is 0.
        if (m_animationsGiving.Count == 0 && m_animationsTaking.Count == 0)
            Done();

        base.Run();
    }

    public void UnitCompletedGive(Actor t)
    {
        if (m_stopped)
            return;
        // A unit changes list only when its give finishes; its take animation then starts from 0.
        m_donor.Remove(t);
        m_receiver.Add(t);
        GiveComplete(t, 0);
    }

    private void GiveComplete(Actor t, float progress)
    {
        var anim = m_receiver.CreateTakeAnim(t, 0, UnitCompletedTake, progress);
        m_animationsTaking.Add(anim);

        var timeScale = TimeManager.timeScale;
        anim.SetScale(timeScale);

        anim.Play();
    }

    public void UnitCompletedTake(Actor t)
    {
        if (m_stopped)
            return;
        entity.done++;
        // Finishing goes through Done, which also runs CleanUp.
        if (entity.done == entity.amount)
            Done();
    }

    /// <summary>
    /// Both Stop and Done clean up, which unregisters the time observer and detaches the donor's
    /// receiver.
    /// </summary>
    public override void Stop(bool quiet)
    {
        CleanUp();
        base.Stop(quiet);
    }

    protected override void Done()
    {
        CleanUp();
        base.Done();
    }
    public override void PrepareToSave()
    {
        // Give progress is written to each animation's own unit slot, take progress in the order
        // the animations were created. Finished ones are saved as 1.
        var index = 0;

        foreach (var anim in m_animationsGiving)
        {
            entity.animationProgressGiving[m_givingSlots[index++]] = anim.isFinished() ? 1 : anim.progress;
        }

        index = 0;

        foreach (var anim in m_animationsTaking)
        {
            entity.animationProgressTaking[index++] = anim.isFinished() ? 1 : anim.progress;
        }
    }
    private void CleanUp()
    {
        ObserversManager<ITime>.Remove(this);
        m_stopped = true;
        m_animationsGiving.Clear();
        m_givingSlots.Clear();
        m_animationsTaking.Clear();

        m_donor.SetReceiver(null);
    }

    public void OnPause()
    {
        
    }

    public void OnResume()
    {
        
    }

    /// <summary>
    /// Keeps running animations at the current game speed; new animations read
    /// TimeManager.timeScale when they are created.
    /// </summary>
    public void TimeSpeedHasBeenChanged(SpeedType speedType, float timeSpeed)
    {
        foreach (var anim in m_animationsGiving)
        {
            anim.SetScale(timeSpeed);
        }

        foreach (var anim in m_animationsTaking)
        {
            anim.SetScale(timeSpeed);
        }
    }
    #endregion
}
