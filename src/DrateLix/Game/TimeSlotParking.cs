/*
 * Represents one parking time slot that pairs an inbound and an outbound flight with an airliner
 * parking and, once assigned, an airliner. The serializable entity keeps references to the other
 * objects' entities. The runtime object turns them back into live objects: flight data through
 * FlightsDataManager at construction, and parking and airliner through ActorsManager on first
 * access. The slot's times are all derived from its two flights.
 */
using DrateLix.Airliners;
using DrateLix.Game.Buildings;
using DrateLix.Structures;
using DrateLix.Utilities;
using System;
using UnityEngine;

namespace DrateLix.Game
{
    public class TimeSlotParking : SavableObject
    {
        [Serializable]
        public class TimeSlotParkingEntity : SavableObjectEntity
        {
            public FlightData.FlightDataEntity inboundFlightDataEntity;
            public FlightData.FlightDataEntity outboundFlightDataEntity;
            public AirlinerParking.AirlinerParkingEntity airlinerParkingEntity;
            /// <summary>
            /// Not set by the entity constructor; it is filled through the airliner setter.
            /// </summary>
            public Airliner.AirlinerEntity airlinerEntity;

            public TimeSlotParkingEntity(FlightData.FlightDataEntity inboundFlightDataEntity, FlightData.FlightDataEntity outboundFlightDataEntity, AirlinerParking.AirlinerParkingEntity airlinerParkingEntity)
            {
                this.inboundFlightDataEntity = inboundFlightDataEntity;
                this.outboundFlightDataEntity = outboundFlightDataEntity;
                this.airlinerParkingEntity = airlinerParkingEntity;
            }

            protected override void OnDestroy()
            {
                base.OnDestroy();
                inboundFlightDataEntity = null;
                outboundFlightDataEntity = null;
                airlinerParkingEntity = null;
            }
        }

        #region Fields

        public TimeSlotParkingEntity entity;
        public FlightData inboundFlightData;
        public FlightData outboundFlightData;

        private AirlinerParking m_airlinerParking;
        private Airliner m_airliner;

        public AirlinerParking airlinerParking
        {
            get
            {
                // The lookup is retried on every read until it succeeds, and the result is cached
                // from then on.
                if (m_airlinerParking == null && !ReferenceEquals(entity.airlinerParkingEntity, null))
                {
                    ActorsManager.TryGet(entity.airlinerParkingEntity.id, out m_airlinerParking);
                }
                return m_airlinerParking;
            }
        }

        public Airliner airliner
        {
            get
            {
                if (m_airliner == null && !ReferenceEquals(entity.airlinerEntity, null))
                {
                    // Uses ActorsManager.Get, whereas the parking lookup uses TryGet.
                    m_airliner = ActorsManager.Get<Airliner>(entity.airlinerEntity.id);
                }
                return m_airliner;
            }
            set
            {
                m_airliner = value;
                // Writes the airliner's entity, or null, back into the slot entity so the
                // assignment is saved with the slot.
                entity.airlinerEntity = m_airliner == null ? null : m_airliner.entity;
            }
        }

        /// <summary>
        /// Runs from the outbound flight's arrival time to its scheduled departure.
        /// </summary>
        public Interval interval => new Interval(outboundFlightData.arrivalTime, outboundFlightData.std);
        
        public DateTime sortTime => outboundFlightData.std;
        /// <summary>
        /// The same instant as the outbound scheduled departure.
        /// </summary>
        public DateTime expireTime => outboundFlightData.std.AddMinutes(0);

        /// <summary>
        /// Fifteen minutes before the inbound arrival; an arrival at 10:00 gives 09:45.
        /// </summary>
        public DateTime touchDownTime => inboundFlightData.arrivalTime.AddMinutes(-15);

        /// <summary>
        /// FlightDispatcherManager uses this name as the key of its flight-name lookup.
        /// </summary>
        public string sharedFlightName => inboundFlightData.settingsId;

        public TimeSlotParking(TimeSlotParkingEntity entity) : base(entity)
        {
            this.entity = entity;

            var fdm = DependencyResolver.Get<FlightsDataManager>();
            // Both flight data objects are resolved by entity id from FlightsDataManager into the
            // public fields that the time properties read.
            fdm.TryGet(entity.inboundFlightDataEntity.id, out inboundFlightData);
            fdm.TryGet(entity.outboundFlightDataEntity.id, out outboundFlightData);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            inboundFlightData = null;
            outboundFlightData = null;
        }

        #endregion
    }
}
