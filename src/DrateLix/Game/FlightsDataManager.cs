/*
 * Owns all FlightData objects and the flight settings they are built from, with settings keyed by
 * flight id. Each FlightData pairs its entity with the settings found under a flight name. Inbound
 * flight data is also indexed by settings flight id in flightsData, which is rebuilt on load and
 * kept in step by RemoveAt. FlightDispatcherManager uses this index to refuse duplicate flights.
 * Saving writes only flight data whose flight name still has settings.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DrateLix.Game
{
    public class FlightsDataManager : SavableObjectManager<FlightData, FlightData.FlightDataEntity>
    {
        [Serializable]
        public class FlightsDataManagerEntity : SavableObjectManagerEntity
        {
            public Dictionary<string, Settings.FlightSettings> flightSettings = new Dictionary<string, Settings.FlightSettings>();
        }

        #region Fields

        public FlightsDataManagerEntity entity => GetEntity<FlightsDataManagerEntity>();
        /// <summary>
        /// Live settings keyed by flight id; replaced wholesale by the saved dictionary on load.
        /// </summary>
        public Dictionary<string, Settings.FlightSettings> flightSettings { get; private set; } = new Dictionary<string, Settings.FlightSettings>();
        /// <summary>
        /// Holds inbound flight data only, one entry per settings flight id.
        /// </summary>
        public Dictionary<string, FlightData> flightsData = new Dictionary<string, FlightData>();

        #endregion

        #region Public methods

        public FlightsDataManager() : base(null)
        {
        }

        public void AddFlightSettings(Settings.FlightSettings settings)
        {
            // Throws ArgumentException when settings with this flight id already exist;
            // ReplaceFlightSettings overwrites or inserts instead.
            flightSettings.Add(settings.flightId, settings);
        }

        public void ReplaceFlightSettings(Settings.FlightSettings settings)
        {
            flightSettings[settings.flightId] = settings;
        }

        #endregion

        #region Protected methods

        /// <summary>
        /// Builds a FlightData from a stored entity using the settings registered under the
        /// entity's flight name.
        /// </summary>
        protected override FlightData Create(FlightData.FlightDataEntity entity)
        {
            if (!flightSettings.ContainsKey(entity.flightName))
            {
                Debug.Log(" no flights with name " + entity.flightName);
            }
            
            var settings = flightSettings[entity.flightName];
            return new FlightData(entity, settings);
        }
        
        public FlightData CreateAndRegisterFlightData(string flightName, FlightData.FlightDataEntity entity)
        {
            // Settings are looked up under the flightName argument, not under the entity's own
            // flight name.
            var settings = flightSettings[flightName];
            var flightData = new FlightData(entity, settings);
            Add(flightData);

            if (flightData.entity.type == FlightData.Type.Inbound)
            {
                // A second inbound flight data with the same flight id makes this Add throw.
                flightsData.Add(flightData.flightSettings.flightId, flightData);
            }

            return flightData;
        }
        
        #endregion

        #region Serialization methods

        public override void NewGame(GameSetup gameSetup)
        {
            base.NewGame(gameSetup);
            base.entity = new FlightsDataManagerEntity();
        }

        public override void LoadGame(SaveData saveData)
        {
            // Restored first, so the settings Create looks up are in place while the base manager
            // loads.
            flightSettings = saveData.flightsDataManager.flightSettings;
            base.LoadGame(saveData);

            foreach (var flightData in m_objects)
            {
                if (flightData.entity.type == FlightData.Type.Inbound)
                {
                    // Rebuilds the inbound index from the loaded objects, since SaveEntity does
                    // not write flightsData.
                    flightsData.Add(flightData.flightSettings.flightId, flightData);
                }
            }
        }

        public override void RemoveAt(int index)
        {
            FlightData item = m_objects[index];
            if (item.entity.type == FlightData.Type.Inbound)
            {
                // Keeps flightsData in step before the base removes the item.
                flightsData.Remove(item.flightSettings.flightId);
            }
            
            base.RemoveAt(index);
        }

        protected override void SaveEntity(SaveData saveData)
        {
            List<FlightData.FlightDataEntity> saveEntity = new List<FlightData.FlightDataEntity>();

            // Only entities whose flight name still has settings are written. A fresh manager
            // entity is built, so the live entity's list stays unfiltered.
            foreach (var flightData in entity.entities)
            {
                if (flightSettings.ContainsKey(flightData.flightName))
                {
                    saveEntity.Add(flightData);
                }
            }
            var flightsDataManagerEntity = new FlightsDataManagerEntity();
            flightsDataManagerEntity.entities =saveEntity;
            flightsDataManagerEntity.flightSettings = flightSettings;
            saveData.flightsDataManager = flightsDataManagerEntity;
        }

        public override void PrepareToLoadGame()
        {
            base.PrepareToLoadGame();
            
            // Both dictionaries are emptied so the next load starts only from saved data.
            flightSettings.Clear();
            flightsData.Clear();
        }

        protected override SavableObjectManagerEntity GetSavedEntity(SaveData saveData)
        {
            return saveData.flightsDataManager;
        }

        #endregion
    }
}
