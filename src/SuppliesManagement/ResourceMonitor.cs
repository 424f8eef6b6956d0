/*
 * Keeps one Data object per job type in ResourceHelper.types, built fresh on a new game and on
 * load; nothing is written by SaveGame. Data builds two stock forecasts. GetEstimate is a step
 * curve over one day: contract amounts are added at their delivery times, average flight demand is
 * subtracted at ramp schedule times, and the level is capped at storage capacity. Get is a running
 * total from the current stored amount across active deliveries and arriving flights within a day.
 * PrepareToLoadGame must run before LoadGame, because LoadGame adds keys and would throw on
 * duplicates.
 */
using System;
using System.Collections.Generic;
using DrateLix;
using DrateLix.Commands;
using DrateLix.Game;
using DrateLix.Game.Buildings;
using DrateLix.Time;
using DrateLix.Utilities;
using UnityEngine;

namespace SuppliesManagement
{
    public class ResourceMonitor : ISaveData
    {
        private Dictionary<JobType, Data> datas = new Dictionary<JobType, Data>();

        public void NewGame(GameSetup gameSetup)
        {
            foreach (JobType jobType in ResourceHelper.types)
            {
                datas.Add(jobType, new Data(jobType));
            }
        }

        /// <summary>
        /// Throws for an unknown job type, or before NewGame or LoadGame has filled the dictionary.
        /// </summary>
        public Data GetData(JobType jobType)
        {
            return datas[jobType];
        }

        public void NewGameLoaded(GameSetup gameSetup)
        {
        }

        public void SaveGame(SaveData saveData)
        {
        }


        public void PrepareToLoadGame()
        {
            datas.Clear();
        }

        public void LoadGame(SaveData saveData)
        {
            foreach (JobType jobType in ResourceHelper.types)
            {
                datas.Add(jobType, new Data(jobType));
            }
        }

        public void Loaded(SaveData saveData)
        {
        }

        public class Data
        {
            public JobType jobType;
            private TimeEvent m_timeEvent;
            public Action<TimeSpan, float> monitorHasBeenUpdated;
            private ResourceContractManager.Data resourceContractData;
            private FlightDispatcherManager m_flightDispatcherManager;
            private ContractsManager m_contractsManager;

            /// <summary>
            /// Resolves its managers at construction, so they must already be registered with
            /// DependencyResolver.
            /// </summary>
            public Data(JobType jobType)
            {
                this.jobType = jobType;
                InitManagers();
            }

            /// <summary>
            /// Example: a contract for 100 at 2 h, a flight needing 30 at 5 h and capacity 80 give
            /// (0,0),(0,0),(2h,0),(2h,80),(5h,80),(5h,50),(24h,50),(24h,0). Each time emits the old
            /// level and then the new capped level, drawing a vertical step, and the ends drop to 0
            /// to close the shape.
            /// </summary>
            public IList<(TimeSpan, float)> GetEstimate()
            {
                List<(TimeSpan, float)> estimate = new List<(TimeSpan, float)>();
                foreach (ResourceContract resourceContract in resourceContractData.contracts.Values)
                {
                    TimeSpan time = resourceContract.deliveryTime;
                    float delta = resourceContract.amount;
                    estimate.Add((time, delta));
                }
                // Each job type reads the demand of its own service.
                CombinedServiceType serviceType = ResourceHelper.combineServiceTypesByJobType[jobType];
                var flightsDataManager = DependencyResolver.Get<FlightsDataManager>();
                Dictionary<string, Settings.FlightSettings> flightSettings = flightsDataManager.flightSettings;
                var rampSchedules = m_contractsManager.rampSchedule;
                foreach (KeyValuePair<ulong, List<ContractsManager.FlightSchedule>> keyValuePair in rampSchedules)
                {
                    foreach (ContractsManager.FlightSchedule rampSchedule in keyValuePair.Value)
                    {
                        // Flights without settings, or without this job type's service, are
                        // skipped.
                        if (flightSettings.TryGetValue(rampSchedule.flightId, out Settings.FlightSettings flightSetting) && 
                            flightSetting.services.TryGetValue(serviceType, out Settings.ServiceDemand demand))
                        {
                            // The schedule time is read as minutes after midnight; demand counts
                            // as a negative delta.
                            estimate.Add((TimeSpan.FromMinutes(rampSchedule.time), -demand.demand.average));
                        }
                    }
                }
                
                // Entries at equal times are summed before any point is emitted, so they merge
                // into one step whatever their order after sorting.
                estimate.Sort((x, y) => x.Item1.CompareTo(y.Item1));
                float measure = 0;
                float maxMeasure = 0;
                float maxCapacity = DependencyResolver.Get<ResourceStorageManager>().GetStorageData(jobType).sharedCapacity;
                List<(TimeSpan, float)> result = new List<(TimeSpan, float)>()
                {
                    (TimeSpan.Zero, 0),
                    (TimeSpan.Zero, maxMeasure)
                };
                // MinValue marks that no time has been seen yet, so the first entry emits nothing.
                TimeSpan oldTimeSpan = TimeSpan.MinValue;
                foreach ((TimeSpan, float) resourceMonitorValue in estimate)
                {
                    if (resourceMonitorValue.Item1 != oldTimeSpan)
                    {
                        if (oldTimeSpan != TimeSpan.MinValue)
                        {
                            result.Add((oldTimeSpan, measure));
                            // The cap only limits the top, and only at step boundaries; the
                            // running total carries on from the capped value, while negative
                            // levels are kept.
                            maxMeasure = Mathf.Min(maxMeasure, maxCapacity);
                            result.Add((oldTimeSpan, maxMeasure));
                            measure    = maxMeasure;
                        }
                        oldTimeSpan = resourceMonitorValue.Item1;
                    }
                    maxMeasure += resourceMonitorValue.Item2;
                }
                // Flushes the last group of times, which the loop never emits.
                if (estimate.Count > 0)
                {
                    result.Add((oldTimeSpan, measure));
                    maxMeasure = Mathf.Min(maxMeasure, maxCapacity);
                    result.Add((oldTimeSpan, maxMeasure));
                    measure    = maxMeasure;
                }
                        
                result.Add((TimeSpan.FromDays(1), maxMeasure));
                result.Add((TimeSpan.FromDays(1), 0));

                return result;
            }
            
            /// <summary>
            /// Each event adds a (t, 0) point and a (t, delta) point, so after sorting, the running
            /// total shows the level before and after each jump. Deliveries more than 24 hours
            /// ahead are skipped; earlier ones are kept. Flights count 15 minutes after arrival and
            /// only within [now, now + 1 day).
            /// </summary>
            public IList<(DateTime, float)> Get()
            {
                List<(DateTime, float)> deltas = new List<(DateTime, float)>();
                // Fixed anchor points with zero delta.
                deltas.Add((TimeManager.Now.Date.AddHours(24).AddSeconds(-1), 0));
                deltas.Add((TimeManager.Now, 0));
                deltas.Add((TimeManager.Now.Add(new TimeSpan(863990000000L)), 0));
                deltas.Add((TimeManager.Now.Date.AddHours(24), 0));

                foreach (ResourceStorageManager.DeliveryPart delivery in resourceContractData.activeDeliveries)
                {
                    DateTime time = delivery.deliveryBaseTime;
                    if ((time - TimeManager.Now).TotalHours > 24)
                    {
                        continue;
                    }

                    deltas.Add((time, 0));
                    deltas.Add((time, delivery.amount));
                }

                foreach (FlightDispatcher flight in m_flightDispatcherManager.objects)
                {
                    DateTime time = flight.timeSlot.inboundFlightData.arrivalTime.AddMinutes(15);
                    if (time < TimeManager.Now)
                    {
                        continue;
                    }

                    if (time >= TimeManager.Now.AddDays(1) ||
                        !flight.timeSlot.inboundFlightData.flightSettings.services.TryGetValue(ResourceHelper.combineServiceTypesByJobType[jobType],
                            out Settings.ServiceDemand serviceDemand))
                    {
                        continue;
                    }

                    deltas.Add((time, 0));
                    deltas.Add((time, -serviceDemand.demand.average));
                }

                deltas.Sort((x, y) => x.Item1.CompareTo(y.Item1));
                // The running total starts from the amount stored now.
                float measure = Measure();
                List<(DateTime, float)> measures = new List<(DateTime, float)>();
                foreach ((DateTime, float) resourceMonitorValue in deltas)
                {
                    measure += resourceMonitorValue.Item2;
                    measures.Add((resourceMonitorValue.Item1, measure));
                }
                
                // The closing point falls back to the current stored amount rather than the
                // running total.
                measures.Add((TimeManager.Now.Add(new TimeSpan(864000000000L)), Measure()));

                return measures;
            }

            public float Measure()
            {
                return DependencyResolver.Get<ResourceStorageManager>().GetStorageData(jobType).sharedAmount;
            }

            private void InitManagers()
            {
                resourceContractData = DependencyResolver.Get<ResourceContractManager>().GetData(jobType);
                m_flightDispatcherManager = DependencyResolver.Get<FlightDispatcherManager>();
                m_contractsManager = DependencyResolver.Get<ContractsManager>();
            }
        }
    }
}
