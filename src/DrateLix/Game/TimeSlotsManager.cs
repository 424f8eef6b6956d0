/*
 * Owns all parking time slots and indexes each one by both its inbound and its outbound
 * flight-data id, so either flight finds the same slot. Slots are built from flight-data and
 * parking entities through CreateAndRegisterTimeSlot. After loading saves whose header version is
 * below a threshold, it fills in each slot's missing airliner from the flight dispatcher that owns
 * the slot.
 */
using DrateLix.Game.Buildings;
using DrateLix.Utilities;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DrateLix.Game
{
    public class TimeSlotsManager : SavableObjectManager<TimeSlotParking, TimeSlotParking.TimeSlotParkingEntity>
    {
        [Serializable]
        public class TimeSlotsManagerEntity : SavableObjectManagerEntity
        {
        }

        #region Fields

        public TimeSlotsManagerEntity entity => GetEntity<TimeSlotsManagerEntity>();
        /// <summary>
        /// Holds two entries per slot, one for each flight-data id.
        /// </summary>
        private Dictionary<ulong, TimeSlotParking> m_timeSlotByFlightDataId = new Dictionary<ulong, TimeSlotParking>();

        #endregion

        #region Public methods

        public TimeSlotsManager() : base(null)
        {
        }

        public TimeSlotParking CreateAndRegisterTimeSlot(FlightData.FlightDataEntity inboundFlightDataEntity,
            FlightData.FlightDataEntity outboundFlightDataEntity, AirlinerParking.AirlinerParkingEntity airlinerParkingEntity)
        {
            var timeSlot = new TimeSlotParking(new TimeSlotParking.TimeSlotParkingEntity(inboundFlightDataEntity, outboundFlightDataEntity, airlinerParkingEntity));
            Add(timeSlot);
            return timeSlot;
        }

        public TimeSlotParking GetTimeSlotByFlightDataId(ulong flightDataEntityId)
        {
            // Throws KeyNotFoundException for an unknown id; the Try variant returns false
            // instead.
            return m_timeSlotByFlightDataId[flightDataEntityId];
        }

        public bool TryGetTimeSlotByFlightDataId(ulong flightDataEntityId, out TimeSlotParking timeSlotParking)
        {
            return m_timeSlotByFlightDataId.TryGetValue(flightDataEntityId, out timeSlotParking);
        }

        public override void Add(TimeSlotParking timeslot, bool addToEntity = true)
        {
            base.Add(timeslot, addToEntity);
            // Needs both flight data objects to have been resolved when the slot was built. A
            // flight-data id that is already indexed makes Add throw.
            m_timeSlotByFlightDataId.Add(timeslot.inboundFlightData.entity.id, timeslot);
            m_timeSlotByFlightDataId.Add(timeslot.outboundFlightData.entity.id, timeslot);
        }

        public override void Clear()
        {
            base.Clear();
            m_timeSlotByFlightDataId.Clear();
        }

        #endregion

        #region Serialization methods

        public override void NewGame(GameSetup gameSetup)
        {
            // A new game starts with an empty manager entity.
            base.entity = new TimeSlotsManagerEntity();
        }
        
        public override void Loaded(SaveData saveData)
        {
            // Only saves whose header version is below the threshold get this airliner backfill,
            // and only for slots that have no airliner entity.
            if (saveData.header.version.LessThan(0, 7, 5,246))
            {
                var fdm = DependencyResolver.Get<FlightDispatcherManager>();
                foreach (var timeslot in m_objects)
                {
                    if (timeslot.entity.airlinerEntity == null)
                    {
                        try
                        {
                            // The owning dispatcher is found by slot id, and its airliner entity
                            // is copied onto the slot.
                            var dispatcher  = fdm.GetByTimeSlotId(timeslot.id);
                            timeslot.entity.airlinerEntity = dispatcher?.entity.airlinerEntity;
                        }
                        catch (KeyNotFoundException)
                        {
                            // No dispatcher owns the slot; it stays without an airliner.
                        }
                    }
                }
            }
        }

        protected override SavableObjectManagerEntity GetSavedEntity(SaveData saveData)
        {
            return saveData.timeSlotsManager;
        }

        protected override void SaveEntity(SaveData saveData)
        {
            saveData.timeSlotsManager = entity;
        }

        #endregion
    }
}
