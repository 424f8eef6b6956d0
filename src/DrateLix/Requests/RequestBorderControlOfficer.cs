/*
 * Border-control officer request. It adds no behaviour to RequestOfficer and only supplies its own
 * serializable entity type, built from a check-point staff entity and an interval. One Create
 * factory and constructor build a fresh entity. The other pair wraps an entity that already
 * exists.
 */
using System;
using DrateLix.Structures;

namespace DrateLix.Requests
{
    public class RequestBorderControlOfficer : RequestOfficer
    {
        [Serializable]
        public class RequestBorderControlOfficerEntity : RequestOfficerEntity
        {
            public RequestBorderControlOfficerEntity(CheckPointStaff.CheckPointStaffEntity checkPointEntity, Interval interval) : base(checkPointEntity, interval)
            {
            }
        }
        
        public static RequestBorderControlOfficer Create(CheckPointStaff.CheckPointStaffEntity checkPoint, Interval interval)
        {
            return new RequestBorderControlOfficer(checkPoint, interval);
        }
        
        public static RequestBorderControlOfficer Create(RequestBorderControlOfficerEntity entity)
        {  
            return new RequestBorderControlOfficer(entity);
        }
        
        /// <summary>
        /// The entity is built inline so the base receives this subtype. GetType then yields this
        /// class, and receivers match that against subscribedRequestsType.
        /// </summary>
        public RequestBorderControlOfficer(CheckPointStaff.CheckPointStaffEntity checkPoint, Interval interval) : base(new RequestBorderControlOfficerEntity(checkPoint, interval))
        {
        }
        
        public RequestBorderControlOfficer(RequestBorderControlOfficerEntity entity) : base(entity)
        {
        }
    }
}
