/*
 * Base for requests tied to a flight. The entity saves the flight data entity, and the constructor
 * resolves the live FlightData by its id through FlightsDataManager. Both the entity and the
 * request drop that reference when destroyed, and the flight name prefixes the text from ToString.
 */
using System;
using DrateLix.Game;
using DrateLix.Structures;
using DrateLix.Utilities;
using UnityEngine;

namespace DrateLix.Requests
{
    public abstract class RequestWithFlightData : Request
    {
        [Serializable]
        public class RequestWithFlightDataEntity : RequestEntity
        {
            public FlightData.FlightDataEntity flightDataEntity;
    
            public RequestWithFlightDataEntity(FlightData.FlightDataEntity flightDataEntity, Interval interval) : base(interval)
            {
                this.flightDataEntity = flightDataEntity;
            }

            protected override void OnDestroy()
            {
                base.OnDestroy();

                flightDataEntity = null;
            }
        }
        
        public FlightData flightData;

        protected RequestWithFlightData(RequestWithFlightDataEntity entity) : base(entity)
        {
            // Runs at construction, so FlightsDataManager has to hold the flight already. A null
            // flightDataEntity throws NullReferenceException here.
            flightData = DependencyResolver.Get<FlightsDataManager>(true).Get(entity.flightDataEntity.id);
        }
        
        protected override void OnDestroy()
        {
            base.OnDestroy();
            
            flightData = null;
        }

        public override string ToString()
        {
            // Example: a flight named QF12 gives "QF12; (" followed by the base fields; a null
            // flight gives just the base text.
            return (flightData != null ? flightData.flightName + "; " : "") + base.ToString();
        }
    }
}
