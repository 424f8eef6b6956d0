/*
 * Check-in officer request. It keeps RequestOfficer behaviour and adds its own entity type and
 * factories. One Create builds a new entity from a check-point staff entity and an interval, and
 * the other wraps an existing entity. It also supplies a localized text for when not enough
 * executors are present.
 */
using System;
using DrateLix.Structures;

namespace DrateLix.Requests
{
    public class RequestCheckInOfficer : RequestOfficer
    {
        [Serializable]
        public class RequestCheckInOfficerEntity : RequestOfficerEntity
        {
            public RequestCheckInOfficerEntity(CheckPointStaff.CheckPointStaffEntity checkPointEntity, Interval interval) : base(checkPointEntity, interval)
            {
            }
        }
        
        public static RequestCheckInOfficer Create(CheckPointStaff.CheckPointStaffEntity checkPoint, Interval interval)
        {
            return new RequestCheckInOfficer(checkPoint, interval);
        }
        
        public static RequestCheckInOfficer Create(RequestCheckInOfficerEntity entity)
        {  
            return new RequestCheckInOfficer(entity);
        }
        
        public RequestCheckInOfficer(CheckPointStaff.CheckPointStaffEntity checkPoint, Interval interval) : base(new RequestCheckInOfficerEntity(checkPoint, interval))
        {
        }
        
        public RequestCheckInOfficer(RequestCheckInOfficerEntity entity) : base(entity)
        {
        }

        /// <summary>
        /// Replaces the base null with text looked up by key through LocalizationManager, so this
        /// request type has a notice to show when it lacks executors.
        /// </summary>
        public override string LackOfExecutorsNotificationDescription()
        {
            return LocalizationManager.GetLocalized("NOT_ENOUGH_CHECKIN_OFFICERS_MESSAGE");
        }
    }
}
