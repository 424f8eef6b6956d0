/*
 * A border-control checkpoint officer that subscribes to RequestBorderControlOfficer requests and
 * no other request type. Its nested entity hides the base entity type and passes the prefab and
 * staff names straight to it.
 */
using DrateLix.Requests;
using System;
using System.Collections.Generic;

namespace DrateLix.Game.Staff
{
    public class BorderControlOfficer : CheckPointControlOfficer
    {
        [Serializable]
        public new class BorderControlOfficerEntity : CheckPointControlOfficerEntity
        {
            public BorderControlOfficerEntity(string prefabName, string staffName) : 
                base(prefabName, staffName)
            {
            }
        }

        public override List<Type> GetSubscribedRequestTypes()
        {
            return new List<Type> {typeof(RequestBorderControlOfficer)};
        }
    }
}
