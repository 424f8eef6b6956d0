/*
 * Runs a two-phase load or unload job for one JobPart: first a timed wait for the computed delay,
 * then a progress action that moves items between the vehicle and the facility. Timings come from
 * GetLoadTimings and are stored on the serializable entity, while LoadAction rebuilds whichever
 * nested action (wait or progress) was saved. The nested ActionProgress calls back through the
 * IController methods to ask how many units are available and to report each step, which this
 * class forwards to the IDelegate facility job. Create must be used, because the IDelegate is
 * assigned after construction and SetupAsNew reads it.
 */
using System;
using DG.Tweening;
using DrateLix;
using DrateLix.Game.Actions;
using DrateLix.Game.Staff;
using DrateLix.Time;
using DrateLix.Utilities;
using UnityEngine;
using Action = DrateLix.Game.Actions.Action;

public sealed class ActionJobProgress : ActionWithAction, ActionProgress.IController
{
    /// <summary>
    /// Timings in the units GetLoadTimings produces; delay is later passed to AddMinutes.
    /// </summary>
    [Serializable]
    public struct LoadTimings
    {
        public float delay;
        public float interval;

        /// <summary>
        /// Total job time, e.g. delay 5, interval 2 and 3 items give 5 + 2 * 3 = 11.
        /// </summary>
        public float GetTotalFor(int items)
        {
            return delay + interval * items;
        }
    }

    [Serializable]
    public class ActionJobProgressEntity : ActionWithActionEntity
    {
        public JobPart jobPart;
        public LoadTimings timings;
        /// <summary>
        /// When true, each progress step also calls jobPart.Progress with the step size before the
        /// load or unload call.
        /// </summary>
        public bool bulkProgress;

        public ActionJobProgressEntity(JobPart jobPart)
        {
            this.jobPart = jobPart;
        }
    }

    private IDelegate m_facilityJob;
    private LoadActor.Manager m_loadActorManager;

    public ActionJobProgressEntity entity => GetEntity<ActionJobProgressEntity>();

    /// <summary>
    /// Rebuilds a saved nested action; a progress action gets this instance back as its controller,
    /// and any other entity type yields null.
    /// </summary>
    protected override Action LoadAction(ActionEntity actionEntity)
    {
        switch (actionEntity)
        {
            case ActionProgress.ActionProgressEntity progressEntity:
                return ActionProgress.Create(this, progressEntity);

            case ActionWait.ActionWaitEntity waitEntity:
                return ActionWait.Create(waitEntity);
        }

        return null;
    }

    /// <summary>
    /// m_facilityJob is not available yet here; the Create overloads set it right after this
    /// constructor returns.
    /// </summary>
    private ActionJobProgress(ActionJobProgressEntity entity) : base(entity)
    {
        m_loadActorManager = DependencyResolver.Get<LoadActor.Manager>(true);
    }

    /// <summary>
    /// Only a new action computes timings; a restored one keeps those stored on its entity and
    /// resumes its saved nested action instead of waiting again.
    /// </summary>
    protected override void SetupAsNew()
    {
        base.SetupAsNew();
        entity.timings = GetLoadTimings(entity.jobPart, m_facilityJob.facility, m_loadActorManager);
        WaitLoading();
    }

    /// <summary>
    /// Phase one: wait until now plus the delay, then NestedActionHasBeenDone starts loading.
    /// </summary>
    private void WaitLoading()
    {
        ActionWait waitAction = ActionWait.Create(TimeManager.Now.AddMinutes(entity.timings.delay));
        RunAction(waitAction);
        var actor = entity.jobPart.vehicle as Actor;
        if (actor != null)
        {
            actor.entity.stateString = "VehicleDeployState";
        }
    }

    /// <summary>
    /// Phase two: if the vehicle is airfield staff with a TransferStrategy, its state string is
    /// switched to the strategy's before progress begins.
    /// </summary>
    private void StartLoading()
    {
        var airfieldStrategyStaff = entity.jobPart.vehicle as AirfieldStrategyStaff;
        if (airfieldStrategyStaff != null)
        {
            if (airfieldStrategyStaff.strategy is TransferStrategy strategy)
            {
                airfieldStrategyStaff.entity.stateString = strategy.stateString;
            }
        }
        // An unload moves what is already loaded (totalLoaded); a load moves itemsCount.
        int items = entity.jobPart.isLoaded ? entity.jobPart.totalLoaded : entity.jobPart.itemsCount;
        // Unlike delay, interval is multiplied by 60 here, e.g. interval 0.5 and 4 items give 0.5
        // * 4 * 60 = 120.
        float duration = entity.timings.interval * items * 60;
        ActionProgress loadAction = ActionProgress.Create(this, entity.jobPart.startItemIndex,
                                                        entity.jobPart.startItemIndex + items, duration, true);
        RunAction(loadAction);
    }

    public static Action Create(IDelegate facilityJob, ActionJobProgressEntity entity)
    {
        return new ActionJobProgress(entity) {m_facilityJob = facilityJob};
    }

    public static Action Create(IDelegate facilityJob, JobPart jobPart, bool bulkProgress = true)
    {
        return new ActionJobProgress(new ActionJobProgressEntity(jobPart) {bulkProgress = bulkProgress})
               {
                   m_facilityJob = facilityJob
               };
    }

    /// <summary>
    /// The wait finishing starts the progress phase; any other nested action finishing ends the
    /// whole job.
    /// </summary>
    protected override void NestedActionHasBeenDone(Action action)
    {
        base.NestedActionHasBeenDone(action);
        if (action is ActionWait)
        {
            StartLoading();
        }
        else
        {
            Done();
        }
    }

    /// <summary>
    /// Any nested action being stopped stops the whole job.
    /// </summary>
    protected override void NestedActionHasBeenStopped(Action action)
    {
        base.NestedActionHasBeenStopped(action);
        Stop(false);
    }

    public interface IDelegate
    {
        FacilityWithSlots facility { get; set; }
        int TryToProvideUnits(JobPart part, int progressDelta, out bool done);
        void Unload(JobPart part, int startItemIndex, int progressDelta);

        void Load(JobPart part, int startItemIndex, int progressDelta);
    }

    #region ActionProgress.IController

    /// <summary>
    /// Unloading caps the step at totalLoaded and never reports done; loading caps it at the
    /// remaining items and lets the delegate decide how many units it can give and whether it is
    /// done.
    /// </summary>
    public float TryToProvideProgress(float currentValue, float requiredProgress, out bool done)
    {
        if (entity.jobPart.isLoaded)
        {
            done = false;
            return Mathf.Min(entity.jobPart.totalLoaded, (int) requiredProgress);
        }

        var unitsToLoad = Mathf.Min(entity.jobPart.remainingItemsCount, (int) requiredProgress);
        return m_facilityJob.TryToProvideUnits(entity.jobPart, unitsToLoad, out done);
    }

    /// <summary>
    /// The step's start index is the value before this delta, e.g. currentValue 7 with delta 3
    /// gives start 4 and count 3.
    /// </summary>
    public void ProgressActionEvent(Action action, float currentValue, float deltaValue)
    {
        if (entity.bulkProgress)
        {
            entity.jobPart.Progress((int) deltaValue);
        }

        if (entity.jobPart.isLoaded)
        {
            m_facilityJob.Unload(entity.jobPart, (int) (currentValue - deltaValue), (int) deltaValue);
        }
        else
        {
            m_facilityJob.Load(entity.jobPart, (int) (currentValue - deltaValue), (int) deltaValue);
        }
    }

    #endregion

    #region Calculation

    /// <summary>
    /// Uses itemsCount for every part, while StartLoading uses totalLoaded for loaded parts.
    /// </summary>
    public static float GetLoadingTime(JobPart part, FacilityWithSlots facility, LoadActor.Manager manager)
    {
        return GetLoadTimings(part, facility, manager).GetTotalFor(part.itemsCount);
    }

    /// <summary>
    /// When the part is loaded the facility's settings act as giver and the vehicle's as taker;
    /// otherwise the roles swap. Example: base delay 10, delay boosts 0.1, 0.1 and 0, and a larger
    /// delay factor of 2 give 10 * 0.8 * 2 = 16. Base interval 2, a larger interval factor of 1.5
    /// and interval boosts totalling 0.5 give 1 / 3 * 1.5 = 0.5, which is inverted to an interval
    /// of 2.
    /// </summary>
    public static LoadTimings GetLoadTimings(JobPart part, FacilityWithSlots facility, LoadActor.Manager manager)
    {
        LoadActor.Settings giverSettings = part.isLoaded ? facility.currentSettings : part.vehicle.currentSettings;
        LoadActor.Settings takerSettings = part.isLoaded ? part.vehicle.currentSettings : facility.currentSettings;
        LoadActor.BaseSpeed jobSpeed = manager.GetSpeedForJob(part.job.jobType);

        float delayBoost = 1 - (jobSpeed.delayBoost + takerSettings.giveDelayBoost + giverSettings.takeDelayBoost);
        float intervalBoost =
            1 + jobSpeed.intervalBoost + takerSettings.giveIntervalBoost + giverSettings.takeIntervalBoost;

        float delay = jobSpeed.delay * delayBoost * Mathf.Max(takerSettings.giveDelay, giverSettings.takeDelay);
        float interval = 1 / (jobSpeed.interval * Mathf.Max(takerSettings.giveInterval, giverSettings.takeInterval));
        interval = interval * intervalBoost;
        return new LoadTimings {delay = delay, interval = 1 / interval};
    }

    /// <summary>
    /// Delay for one actor acting as taker; without a base speed the base delay counts as 1 and no
    /// job boost applies.
    /// </summary>
    public static float GetLoadingDelay(LoadActor.Settings actor, LoadActor.BaseSpeed speed)
    {
        if (speed != null)
        {
            var boost = 1 - (speed.delayBoost + actor.takeDelayBoost);
            return speed.delay * boost * actor.takeDelay;
        }
        else
        {
            return (1 - actor.takeDelayBoost) * actor.takeDelay;
        }
    }

    /// <summary>
    /// Returns a rate, the reciprocal of an interval; without a base speed the base interval counts
    /// as 1 and no job boost applies.
    /// </summary>
    public static float GetLoadingSpeed(LoadActor.Settings actor, LoadActor.BaseSpeed speed)
    {
        if (speed != null)
        {
            return 1 / (actor.takeInterval * speed.interval) * (1 + speed.intervalBoost + actor.takeIntervalBoost);
        }
        else
        {
            return 1 / actor.takeInterval * (1 + actor.takeIntervalBoost);
        }
    }
    #endregion
}
