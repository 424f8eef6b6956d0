/*
 * Gate officer request. It adds only a serializable entity type and factories on top of
 * RequestOfficer. One Create builds a new entity from a check-point staff entity and an interval,
 * and the other wraps an existing entity, so the runtime type alone tells receivers this work
 * apart.
 */
using System;
using DrateLix.Structures;

namespace DrateLix.Requests
{
    public class RequestGateOfficer : RequestOfficer
    {
        [Serializable]
        public class RequestGateOfficerEntity : RequestOfficerEntity
        {
            public RequestGateOfficerEntity(CheckPointStaff.CheckPointStaffEntity checkPointEntity, Interval interval) : base(checkPointEntity, interval)
            {
            }
        }
        
        public static RequestGateOfficer Create(CheckPointStaff.CheckPointStaffEntity checkPoint, Interval interval)
        {
            return new RequestGateOfficer(checkPoint, interval);
        }
        
        public static RequestGateOfficer Create(RequestGateOfficerEntity entity)
        {  
            return new RequestGateOfficer(entity);
        }
        
        public RequestGateOfficer(CheckPointStaff.CheckPointStaffEntity checkPoint, Interval interval) : base(new RequestGateOfficerEntity(checkPoint, interval))
        {
        }
        
        public RequestGateOfficer(RequestGateOfficerEntity entity) : base(entity)
        {
        }
    }
}
