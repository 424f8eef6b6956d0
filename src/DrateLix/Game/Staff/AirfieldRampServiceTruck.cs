/*
 * Keeps a count of ramp service agents on board as loadable units, stored in the saved entity. Of
 * the ILoadingVehicle hooks, only LoadUnits and UnloadUnit change state: each adjusts that count
 * and raises InfoUpdated, and the prepare, finish and work hooks do nothing.
 */
using DrateLix.Game.Actions;
using DrateLix.Requests;
using DrateLix.Utilities;
using System;
using UnityEngine;
using static DrateLix.Game.Actions.Action;

namespace DrateLix.Game.Staff
{
    public class AirfieldRampServiceTruck : AirfieldStrategyStaff, ILoadingVehicle, IMover
    {
        [Serializable()]
        public class AirfieldRampServiceTruckEntity : AirfieldStrategyStaffEntity
        {
            /// <summary>
            /// Saved count of units on board, read back through holdingUnits, so it survives save
            /// and load.
            /// </summary>
            public int rampServiceAgentsAmount;
            public AirfieldRampServiceTruckEntity(string prefabName, string settingsId) : base(prefabName, settingsId)
            {
                
            }
        }

        public AirfieldRampServiceTruckEntity entity => GetEntity<AirfieldRampServiceTruckEntity>();

        public LoadActor.Settings plainSettings { get; set; }
        public LoadActor.Settings currentSettings { get; set; }
        /// <summary>
        /// The float capacity setting is rounded down, so 4.9 gives a capacity of 4.
        /// </summary>
        public int capacity => Mathf.FloorToInt(staffSettings.capacity);
        public int holdingUnits => entity.rampServiceAgentsAmount;

        public Vector3 GetPosition()
        {
            return GetTransform().position;
        }

        public void PrepareToLoad() { }

        public void LoadUnits(int amount)
        {
            // Adds the whole amount in one step and notifies listeners once, not once per unit.
            entity.rampServiceAgentsAmount += amount;
            InfoUpdated?.Invoke();
        }

        public void FinishLoad() { }
        public void PrepareToUnload() { }

        public void UnloadUnit()
        {
            entity.rampServiceAgentsAmount--;
            InfoUpdated?.Invoke();
        }

        public void FinishUnload() { }

        public void PrepareToWork(JobType type) { }

        public void EndWork() { }

        /// <summary>
        /// Count blockers are not supported for this vehicle, so a call with any x throws
        /// NotSupportedException.
        /// </summary>
        public Blocker CreateCountBlocker(int x) => throw new System.NotSupportedException();
    }
}
