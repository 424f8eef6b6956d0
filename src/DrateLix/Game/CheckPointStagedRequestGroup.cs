/*
 * Base for request groups tied to one flight. Its serializable entity stores the flight-data
 * entity, and construction resolves the live FlightData through FlightsDataManager so subclasses
 * can build their requests from it.
 */
using DrateLix.Requests;
using DrateLix.Structures;
using DrateLix.Utilities;
using System;
using UnityEngine;

namespace DrateLix.Game
{
    public abstract class CheckPointStagedRequestGroup : RequestGroup
    {
        [Serializable]
        public class CheckPointStagedRequestGroupEntity : RequestGroupEntity
        {
            public FlightData.FlightDataEntity flightDataEntity;
            public CheckPointStagedRequestGroupEntity(FlightData.FlightDataEntity flightDataEntity)
            {
                this.flightDataEntity = flightDataEntity;
            }
        }

        public new CheckPointStagedRequestGroupEntity entity => GetEntity<CheckPointStagedRequestGroupEntity>();
        /// <summary>
        /// Null when the main request is not a RequestStagedCheckPoint.
        /// </summary>
        public RequestStagedCheckPoint requestStagedCheckPoint => mainRequest as RequestStagedCheckPoint;
        protected FlightData m_flightData;

        public CheckPointStagedRequestGroup(CheckPointStagedRequestGroupEntity entity) : base(entity)
        {
            var fdm = DependencyResolver.Get<FlightsDataManager>();
            // The live flight data is looked up once, at construction, and kept for subclasses in
            // m_flightData.
            m_flightData = fdm.Get(entity.flightDataEntity);
        }
    }
}
