/*
 * Security-check officer request. It is a RequestOfficer whose entity also stores the
 * CheckPointSecurityCheck.TaskType it was created for. One Create and constructor pair builds a
 * new entity from a check-point staff entity, task type and interval. The other pair wraps an
 * existing entity that already carries the task type.
 */
using System;
using DrateLix.Game.Staff;
using DrateLix.Structures;

namespace DrateLix.Requests
{
    public class RequestSecurityCheckOfficer : RequestOfficer
    {
        [Serializable]
        public class RequestSecurityCheckOfficerEntity : RequestOfficerEntity
        {
            /// <summary>
            /// Kept in the serializable entity, so the task type stays with the request when it is
            /// saved.
            /// </summary>
            public CheckPointSecurityCheck.TaskType taskType;
            public RequestSecurityCheckOfficerEntity(CheckPointStaff.CheckPointStaffEntity checkPointEntity, CheckPointSecurityCheck.TaskType taskType, Interval interval) : base(checkPointEntity, interval)
            {
                this.taskType = taskType;
            }
        }
        
        public static RequestSecurityCheckOfficer Create(CheckPointStaff.CheckPointStaffEntity checkPoint, CheckPointSecurityCheck.TaskType taskType, Interval interval)
        {
            return new RequestSecurityCheckOfficer(checkPoint, taskType, interval);
        }
        
        public static RequestSecurityCheckOfficer Create(RequestSecurityCheckOfficerEntity entity)
        {  
            return new RequestSecurityCheckOfficer(entity);
        }
        
        public RequestSecurityCheckOfficer(CheckPointStaff.CheckPointStaffEntity checkPoint, CheckPointSecurityCheck.TaskType taskType, Interval interval) : base(new RequestSecurityCheckOfficerEntity(checkPoint, taskType, interval))
        {
        }
        
        public RequestSecurityCheckOfficer(RequestSecurityCheckOfficerEntity entity) : base(entity)
        {
        }
    }
}
