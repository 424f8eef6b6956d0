/*
 * Check-in request for a flight. It inherits passenger counting from RequestStagedCheckPoint. The
 * factory that takes flight data and an interval builds a new entity, and the other factory wraps
 * an existing one. The distinct runtime type lets receivers subscribe to check-in work alone.
 */
using System;
using DrateLix.Structures;


namespace DrateLix.Requests
{
    public class RequestCheckIn : RequestStagedCheckPoint
    {
        [Serializable]
        public class RequestCheckInEntity : RequestStagedCheckPointEntity
        {
            public RequestCheckInEntity(FlightData.FlightDataEntity flightDataEntity, Interval interval)
                : base(flightDataEntity, interval)
            {
            }
        }
        
        public static RequestCheckIn Create(FlightData.FlightDataEntity flightDataEntity, Interval interval)
        {
            return new RequestCheckIn(flightDataEntity, interval);
        }

        public static RequestCheckIn Create(RequestCheckInEntity entity)
        {
            return new RequestCheckIn(entity);
        }
        
        public RequestCheckIn(FlightData.FlightDataEntity flightDataEntity, Interval interval) : base(new RequestCheckInEntity(flightDataEntity, interval))
        {
            
        }
        
        public RequestCheckIn(RequestCheckInEntity entity) : base(entity)
        {
        }
    }
}
