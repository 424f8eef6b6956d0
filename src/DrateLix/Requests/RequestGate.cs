/*
 * Gate request for a flight, built on RequestStagedCheckPoint so it completes once every passenger
 * of the flight has passed. The factories either build a new entity from flight data and an
 * interval or wrap an existing one.
 */
using System;
using DrateLix.Structures;

namespace DrateLix.Requests
{
    public class RequestGate : RequestStagedCheckPoint
    {
        [Serializable]
        public class RequestGateEntity : RequestStagedCheckPointEntity
        {
            public RequestGateEntity(FlightData.FlightDataEntity flightDataEntity, Interval interval) 
                : base(flightDataEntity, interval)
            {
            }
        }
        
        public static RequestGate Create(FlightData.FlightDataEntity flightDataEntity, Interval interval)
        {
            return new RequestGate(flightDataEntity, interval);
        }

        public static RequestGate Create(RequestGateEntity entity)
        {
            return new RequestGate(entity);
        }
        
        public RequestGate(FlightData.FlightDataEntity flightDataEntity, Interval interval) : base(new RequestGateEntity(flightDataEntity, interval))
        {
            
        }
        
        public RequestGate(RequestGateEntity entity) : base(entity)
        {
        }

        /// <summary>
        /// Only calls the base, so finishing a gate runs the same steps as Request.Done: executors
        /// are notified, then the status turns Done.
        /// </summary>
        public override void Done()
        {
            base.Done();
        }
    }
}
