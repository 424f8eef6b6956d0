/*
 * A check-in checkpoint officer that subscribes to two request types: check-in requests and gate
 * officer requests. Its nested entity hides the base entity type and passes the prefab and staff
 * names through unchanged.
 */
using DrateLix.Requests;
using System;
using System.Collections.Generic;

namespace DrateLix.Game.Staff
{
    public class CheckInControlOfficer : CheckPointControlOfficer
    {
        [Serializable]
        public new class CheckInControlOfficerEntity : CheckPointControlOfficerEntity
        {
            public CheckInControlOfficerEntity(string prefabName, string staffName) :
                base(prefabName, staffName)
            {
            }
        }

        public override List<Type> GetSubscribedRequestTypes() =>
            new List<Type> { typeof(RequestCheckInOfficer), typeof(RequestGateOfficer) };
    }
}
