/*
 * Rebuilds schedule assignments for a set of request types. RedistributeSchedule drops null types
 * and widens the set with every type subscribed by the schedules of types already in it. It then
 * clears those schedules down to their executing item and re-adds each affected request from
 * requestManager in startTime order. AddRequest places one request on a single schedule registered
 * under its type, choosing by the free interval each schedule reports, with busyCapacity breaking
 * ties on start. requestManager and m_shedules are inherited.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DrateLix;
using DrateLix.Requests;
using DrateLix.Structures;
using UnityEngine;

namespace DrateLix.Schedules
{
    public class SchedulePresetRequestsDistributor : ScheduleRequestDistributor
    {
        public override void RedistributeSchedule(List<Type> types)
        {
            List<Type> nonNullTypes = new List<Type>();

            foreach (var type in types)
            {
                if(type!=null)
                    nonNullTypes.Add(type);
                else
                    Debug.LogWarning(" FIX ME ");
            }

            // The schedules are cleared before requests are re-added, so each affected request is
            // placed against schedules that hold only their executing items.
            List<Type> affectedTypes = GetAffectedTypes(nonNullTypes);
            StopAllSchedulesWithTypes(affectedTypes);
            DefaultDistributing(affectedTypes);
        }

        void DefaultDistributing(List<Type> affectedTypes)
        {
            IEnumerable<Request> affectedRequest = requestManager
                .Get(affectedTypes)
                .OrderBy(arg1 => arg1.startTime);

            foreach (var request in affectedRequest)
            {
                AddRequest(request);
            }
        }

        void StopAllSchedulesWithTypes(List<Type> affectedTypes)
        {
            foreach (var scheduleType in affectedTypes)
            {
                if (m_shedules.ContainsKey(scheduleType))
                {
                    var schedules = m_shedules[scheduleType];

                    foreach (var schedule in schedules)
                    {
                        schedule.ClearExceptExecutingItem();
                    }
                }
            }
        }

        List<Type> GetAffectedTypes(List<Type> types)
        {
            var outTypes = new List<Type>(types);

            // Count is read again on each pass, so types appended during the loop are expanded as
            // well, which gives the transitive closure. For example, [A], where A's schedule
            // subscribes B and B's subscribes C, yields [A, B, C]; Contains keeps each type once.
            for (int i = 0; i < outTypes.Count; i++)
            {
                var scheduleType = outTypes[i];

                if (m_shedules.ContainsKey(scheduleType))
                {
                    var schedules = m_shedules[scheduleType];
                    foreach (var schedule in schedules)
                    {
                        foreach (var type in schedule.subscribedRequestsType)
                        {
                            if (!outTypes.Contains(type))
                            {
                                outTypes.Add(type);
                            }
                        }
                    }
                }
            }

            return outTypes;
        }

        protected void AddRequest(Request request)
        {
            // Unavailable requests, and types with no registered schedules, are returned from
            // without placing the request anywhere.
            if (request.IsAvailable() == false)
                return;

            if (!m_shedules.ContainsKey(request.type))
                return;

            var schedules = m_shedules[request.type];

            Schedule minSchedule = null;
            Interval minInterval = new Interval(DateTime.MaxValue, DateTime.MaxValue);
            bool minOverlapToScheduleRequested = true;

            foreach (var schedule in schedules)
            {
                if(schedule.isAvailable == false)
                    continue;
                
                bool overlapToScheduleRequested = schedule.data.GetNextFreeInterval(request.scheduledInterval, out Interval freeInterval);
                // While the best pick so far returned true, or none is picked yet, any earlier
                // start replaces it. Once the best pick returned false, only candidates that also
                // return false can replace it. So A (false, 12:00) met before B (true, 10:00)
                // keeps A, while the reverse order keeps B.
                bool matchOverlapRequest = overlapToScheduleRequested == minOverlapToScheduleRequested ||
                                           minOverlapToScheduleRequested && !overlapToScheduleRequested;

                if (freeInterval.start < minInterval.start && matchOverlapRequest)
                {
                    minInterval = freeInterval;
                    minSchedule = schedule;
                    minOverlapToScheduleRequested = overlapToScheduleRequested;
                    continue;
                }

                // On an equal start, a schedule with a lower busyCapacity takes over; this branch
                // does not check the flag.
                if (freeInterval.start == minInterval.start && schedule.data.busyCapacity < minSchedule.data.busyCapacity)
                {
                    minSchedule = schedule;
                }
            }

            // minSchedule stays null when no schedule was picked, for example when all are
            // unavailable, and then the request is not added.
            if (minSchedule != null)
            {
                minSchedule.Add(request);
            }
        }

    }
}
