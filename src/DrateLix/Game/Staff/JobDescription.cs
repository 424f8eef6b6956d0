/*
 * Tracks how much of a requested job has been handed out to vehicles and how far each vehicle has
 * got. JobDescription holds the job's counters and its list of JobPart objects. AddExecutor
 * creates a part whose item range starts at the current assigned count, then advances that count.
 * Each part adds its progress to the job's immediate counters, moving its index up while loading
 * and back down once Loaded is called. AbortExceptOnePart cancels pending parts and raises the
 * aborted total. PreparationResult wraps a ulong with two reserved values, and
 * WorkerFilteringOption accepts or rejects a worker through flagged checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Action = System.Action;

namespace DrateLix.Game.Staff
{
    /// <summary>
    /// One vehicle's share of a JobDescription, kept as an item index range from startItemIndex to
    /// endItemIndex, with currentItemIndex marking progress. Each range begins at the job's
    /// assigned count at creation, so parts added one after another take adjacent ranges.
    /// </summary>
    [Serializable]
    public class JobPart
    {
        
        public JobDescription job { get; }
        /// <summary>
        /// Not serialized; after deserialization the vehicle is looked up again from m_vehicleId on
        /// first access.
        /// </summary>
        [NonSerialized] private ILoadingVehicle m_vehicle;

        private ulong m_vehicleId;
        
        private State m_state;

        public ILoadingVehicle vehicle
        {
            // The getter resolves and caches the vehicle from its id when none is held. The setter
            // reads entityId, so it needs a non-null vehicle.
            get => m_vehicle ?? (m_vehicle = ActorsManager.Get(m_vehicleId) as ILoadingVehicle);
            private set
            {
                m_vehicle = value;
                m_vehicleId = m_vehicle.entityId;
            }
        }
        public int startItemIndex { get; }
        public int endItemIndex { get; set; }
        public int currentItemIndex { get; private set; }

        [NonSerialized]
        public Action<JobPart> ProgressChanged;
        public bool isLoaded => m_state == State.Loaded;
        public bool isFinished => m_state == State.Finished;
        public int totalLoaded { get; private set; }

        
        /// <summary>
        /// Switches the part from loading to unloading. totalLoaded records what was loaded, and
        /// endItemIndex shrinks to the current index. For example, start 10, end 30 and current 25
        /// give totalLoaded 15 and end 25. Later Progress calls then move currentItemIndex back
        /// down.
        /// </summary>
        public void Loaded()
        {
            m_state = State.Loaded;
            totalLoaded = processedItemsCount;
            endItemIndex = currentItemIndex;
        }

        public int processedItemsCount => currentItemIndex - startItemIndex;
        public int itemsCount => endItemIndex - startItemIndex;
        public int remainingItemsCount => endItemIndex - currentItemIndex;

        public ulong flightId => job.flightId;

        /// <summary>
        /// startItemIndex reads job.assigned before AddExecutor raises it. So with assigned 40 and
        /// an amount of 20, the part covers 40 to 60, and assigned then becomes 60.
        /// </summary>
        public JobPart(ILoadingVehicle vehicle, JobDescription jobDescription, int assignedAmountForExecutor)
        {
            this.vehicle = vehicle;
            job = jobDescription;
            startItemIndex = job.assigned;
            currentItemIndex = startItemIndex;
            endItemIndex = startItemIndex + assignedAmountForExecutor;
        }
        
        /// <summary>
        /// A zero delta is ignored and raises no event. Before Loaded, a delta advances
        /// currentItemIndex and is added to loadedImmediate. After Loaded, the same delta moves the
        /// index back and is added to unloadedImmediate.
        /// </summary>
        public void Progress(int deltaValue)
        {
            if (deltaValue == 0)
                return;
            
            currentItemIndex += deltaValue * (isLoaded ? -1 : 1);
            if (isLoaded)
                job.unloadedImmediate += deltaValue;
            else
                job.loadedImmediate += deltaValue;

            ProgressChanged?.Invoke(this);
        }

        /// <summary>
        /// Empties the range and marks the part finished, which makes GetJobPart skip it.
        /// </summary>
        public void Finished()
        {
            endItemIndex = startItemIndex;
            currentItemIndex = endItemIndex;
            m_state = State.Finished;
        }

        /// <summary>
        /// Empties the range like Finished but leaves the state alone. The part still counts as
        /// unfinished, GetJobPart can still return it, and its itemsCount becomes zero.
        /// </summary>
        public void Cancelled()
        {
            endItemIndex = startItemIndex;
            currentItemIndex = endItemIndex;
        }

        enum State{Started, Loaded, Finished}
    }

    /// <summary>
    /// Wraps a ulong in which 0 means invalid and ulong.MaxValue means default; any other value is
    /// neither.
    /// </summary>
    [Serializable]
    public struct PreparationResult
    {
        const ulong invalidData = 0;
        const ulong defaultData = ulong.MaxValue;

        public static PreparationResult Default { get; } = new PreparationResult(defaultData);
        public static PreparationResult Invalid { get; } = new PreparationResult(invalidData);
        
        public ulong data { get; }

        public PreparationResult(ulong data)
        {
            this.data = data;
        }

        public bool isInvalid => data == invalidData;
        public bool isDefault => data == defaultData;
    }
    
    /// <summary>
    /// The Checks values are distinct bits, so several checks can be combined in one filter.
    /// </summary>
    [Serializable]
    public class WorkerFilteringOption
    {
        public DrateLix.Utilities.FlagWrapper<Checks> m_checks;
        public Settings.AirplaneSettings.AirplaneType m_airplaneType;

        public ulong parkingId1;
        public ulong parkingId2;
        public ulong parkingBlockerId;
        
        public WorkerFilteringOption(Checks checks)
        {
            m_checks = checks;
        }

        public enum Checks{isFired = 1, parkingsCheck = 2 , airplaneTypeCheck = 4}

        /// <summary>
        /// Anything that is not an AirfieldStaff fails. With isFired set, fired staff fail. With
        /// airplaneTypeCheck set, staff whose supported planes lack m_airplaneType fail. With
        /// parkingsCheck set, staff without a parking, or whose parking id matches neither
        /// parkingId1 nor parkingId2, fail. Checks whose flag is not set are skipped.
        /// </summary>
        public bool Check(IWorker worker)
        {
            var staff = worker as AirfieldStaff;
            if (staff == null)
                return false;
            
            if(m_checks.HasFlag(Checks.isFired) && staff.entity.fired)
                return false;
            
            if (m_checks.HasFlag(Checks.airplaneTypeCheck) && !staff.staffSettings.supportedPlanes.Contains(m_airplaneType))
                return false;

            var parking = staff.parking;
            if (m_checks.HasFlag(Checks.parkingsCheck))
            {
                if (parking is null)
                    return false;

                if (parking.id != parkingId1 && parking.id != parkingId2)
                    return false;
            }

            return true;
        }
    }

    /// <summary>
    /// Counters for one requested job, shared by all its parts. assigned grows as executors are
    /// added, the immediate counters grow as parts report progress, and aborted records cancelled
    /// amounts.
    /// </summary>
    [Serializable]
    public class JobDescription
    {
        public JobType jobType;
        public ulong flightId;
        public int maxExecutorsCount
        {
            get;
        }
        public int requested;
        public int assigned;
        public int loaded;
        public int unloading;
        public int unloaded;
        public int aborted;
        public int unloadedImmediate;
        public int loadedImmediate;
        public int deliveredValue;
        
        /// <summary>
        /// The mean of the recorded multipliers, or 1 when none have been recorded.
        /// </summary>
        public float costMultiplier {
            get
            {
                if (costMultipliers.Count != 0)
                {
                    return costMultipliers.Average();
                }
                else
                {
                    return 1f;
                }
            }
        }

        private List<JobPart> m_executers;

        public List<float> costMultipliers = new List<float>();

        /// <summary>
        /// For example, requested 100, aborted 10 and assigned 60 leave 30 unassigned.
        /// </summary>
        public int unassigned => requested - aborted - assigned;

        /// <summary>
        /// Uses equality, so a sum of unloaded and aborted that exceeds requested does not count as
        /// finished.
        /// </summary>
        public bool IsFinished()
        {
            return requested== unloaded + aborted;
        }
        
        public bool IsCompletedUnload()
        {
            return requested == unloaded + aborted;
        }
        public bool IsCompletedLoad()
        {
            return requested == loaded + aborted;
        }

        public int adjustedRequested => requested - aborted;
        /// <summary>
        /// Aborted items are excluded from the base. Requested 100, aborted 20 and loadedImmediate
        /// 40 give 0.5, and a base of zero yields 0 instead of a division.
        /// </summary>
        public float progressLoading => adjustedRequested == 0 ? 0f : (float)loadedImmediate / adjustedRequested;
        public float progressUnloading => adjustedRequested == 0 ? 0f : (float)unloadedImmediate / adjustedRequested;
        
        public JobDescription(JobType jobType, int requested, int maxExecutorsCount)
        {
            this.requested = requested;
            this.jobType = jobType;
            this.m_executers = new List<JobPart>();
            this.maxExecutorsCount = maxExecutorsCount;
        }

        /// <summary>
        /// Returns the first unfinished part owned by that vehicle, or null if there is none.
        /// </summary>
        public JobPart GetJobPart(ILoadingVehicle executer) => m_executers?.Find(jp => !jp.isFinished && jp.vehicle == executer);

        /// <summary>
        /// Both deliveredValue and assigned grow by the amount, after the new part has already read
        /// assigned as its start index.
        /// </summary>
        public JobPart AddExecutor(ILoadingVehicle vehicle, int assignedAmountForExecutor)
        {
            var jp = new JobPart(vehicle, this, assignedAmountForExecutor);
            deliveredValue += assignedAmountForExecutor;
            assigned += assignedAmountForExecutor;
            m_executers.Add(jp);
            return jp;
        }

        /// <summary>
        /// The given part adds actuallyCancelled and keeps its range. Loaded and finished parts are
        /// skipped, and every other part adds its itemsCount and is cancelled. aborted never
        /// decreases: with the given part cancelling 5, one pending part of 10 and one loaded part,
        /// the sum is 15, so a previous aborted value of 20 stays 20.
        /// </summary>
        public void AbortExceptOnePart(JobPart cancelledInTheMiddle, int actuallyCancelled)
        {
            int abortedCount = 0;
            foreach (var jobPart in m_executers)
            {
                if (jobPart == cancelledInTheMiddle)
                {
                    abortedCount += actuallyCancelled;
                    continue;
                }

                if (jobPart.isFinished || jobPart.isLoaded)
                    continue;

                // itemsCount is read before Cancelled empties the range; in the reverse order zero
                // would be added.
                abortedCount += jobPart.itemsCount;
                jobPart.Cancelled();
            }
            aborted = Mathf.Max(abortedCount, aborted);
        }

        public bool isEmpty => requested == 0;

        public override string ToString()
        {
            return
                $"total: {requested}, assigned: {assigned}, loaded: {loaded} , unloaded: {unloaded}, aborted: {aborted}";
        }
    }
}
