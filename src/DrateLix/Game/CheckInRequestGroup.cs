/*
 * Builds the check-in request group for one flight. The entity carries a check-in duration in
 * minutes. The main request is a check-in window that opens at the current game time. Each
 * executor gets one check-in officer request, bounded by the staged checkpoint's start and finish
 * times.
 */
using DrateLix.Requests;
using DrateLix.Structures;
using DrateLix.Time;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DrateLix.Game
{
    public class CheckInRequestGroup : CheckPointStagedRequestGroup
    {
        [Serializable]
        public class CheckInRequestGroupEntity : CheckPointStagedRequestGroupEntity
        {
            /// <summary>
            /// Length of the check-in window in minutes, as it is passed to AddMinutes.
            /// </summary>
            public float duration;

            public CheckInRequestGroupEntity(FlightData.FlightDataEntity flightDataEntity, float checkinDuration) : base(flightDataEntity)
            {
                duration = checkinDuration;
            }
        }

        #region Fields

        public new CheckInRequestGroupEntity entity => GetEntity<CheckInRequestGroupEntity>();

        #endregion

        #region Messages

        public CheckInRequestGroup(CheckPointStagedRequestGroupEntity entity) : base(entity)
        {
        }

        #endregion

        #region Protected methods

        protected override Request CreateMainRequestInternal()
        {
            // The window opens at the current game time; a duration of 30 read at 08:00 gives a
            // window from 08:00 to 08:30.
            return RequestCheckIn.Create(m_flightData.entity, new Interval(TimeManager.Now, TimeManager.Now.AddMinutes(entity.duration)));
        }

        protected override List<Request> CreateSubRequest(IExecutor executor)
        {
            // The executor entity is cast with as, so an executor whose entity is not a
            // CheckPointStaffEntity passes null here.
            RequestCheckInOfficer request = RequestCheckInOfficer.Create(executor.GetExecutorEntity() as CheckPointStaff.CheckPointStaffEntity, new Interval(requestStagedCheckPoint.startTime, requestStagedCheckPoint.finishTime));
            return new List<Request>() { request };
        }
        
        #endregion
    }
}
