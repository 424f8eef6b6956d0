/*
 * Runs a ramp service job by driving the RampWorker that the vehicle currently holds for its job,
 * for a set duration. The worker's state is saved into the entity on PrepareToSave and handed back
 * on Run, so a restored action continues rather than restarts. Completion, through the worker
 * callback, and Stop both destroy the worker and finish the job part.
 */
using System;
using DrateLix.Game.Buildings;
using DrateLix.Game.Staff;
using UnityEngine;
using Action = DrateLix.Game.Actions.Action;

public class ActionRampService : Action
{
    [Serializable]
    public class ActionRampServiceEntity : ActionEntity
    {
        /// <summary>
        /// Worker snapshot filled by PrepareToSave and passed to Setup on the next Run.
        /// </summary>
        public RampWorker.RampWorkerEntity rampWorkerEntity;
        public float duration;
        public JobPart jobPart;

        public ActionRampServiceEntity(float duration, JobPart jobPart)
        {
            this.duration = duration;
            this.jobPart = jobPart;
        }
    }

    private RampWorker m_worker;
    private ILoadingVehicle m_vehicle;
    private IAgentSpotsProvider m_spots;
    
    public ActionRampServiceEntity entity => GetEntity<ActionRampServiceEntity>();

    private ActionRampService(ActionRampServiceEntity entity) : base(entity)
    {
    }

    public static ActionRampService Create(ILoadingVehicle vehicle, IAgentSpotsProvider spots, float duration, JobPart jobPart)
    {
        return Create(vehicle, spots, new ActionRampServiceEntity(duration, jobPart));
    }

    /// <summary>
    /// The vehicle must be an AirfieldUniversalCarrier, since the result of the as cast is used
    /// directly.
    /// </summary>
    public static ActionRampService Create(ILoadingVehicle vehicle, IAgentSpotsProvider spots, ActionRampServiceEntity entity)
    {
        var action = new ActionRampService(entity);
        var worker = (vehicle as AirfieldUniversalCarrier).GetCurrentJobWorker<RampWorker>(); 
        action.m_worker = worker;
        action.m_vehicle = vehicle;
        action.m_spots = spots;
        return action;
    }

    public override void PrepareToSave()
    {
        base.PrepareToSave();
        entity.rampWorkerEntity = m_worker.Save();
    }

    public override void Run()
    {
        // Setup has to run before the broadcast and start calls; the broadcast does not need a
        // receiver.
        m_worker.Setup(m_vehicle, m_spots, entity.duration, entity.rampWorkerEntity);
        m_worker.gameObject.BroadcastMessage("InitBroadCast", SendMessageOptions.DontRequireReceiver);
        // InProgress means the action was restored mid-work, so the worker continues from its
        // snapshot instead of starting a fresh duration.
        if (entity.state == State.InProgress)
        {
            m_worker.ContinueWorking(WorkCompleted);
        }
        else
        {
            m_worker.StartWorking(entity.duration, WorkCompleted);
        }

        // The base run is skipped when the entity is already Done.
        if (entity.state != State.Done) base.Run();
    }

    /// <summary>
    /// Stopping still marks the job part finished, as Done does, so the part is released on both
    /// paths.
    /// </summary>
    public override void Stop(bool quiet)
    {
        m_worker.Destroy();
        entity.jobPart.Finished();
        base.Stop(quiet);
    }

    protected override void Done()
    {
        m_worker.Destroy();
        entity.jobPart.Finished();
        base.Done();
    }

    private void WorkCompleted(RampWorker obj)
    {
        Done();
    }	

}
