/*
 * Replaces a vehicle with one built from other staff settings, keeping its saved entity data and
 * its parking. CanBeDone never blocks, and both CanBeDone and Execute fetch the staff manager
 * through DependencyResolver first.
 */
using System;
using Settings;
using DrateLix.Game;
using DrateLix.Game.Staff;
using DrateLix.Utilities;
using UnityEngine;

namespace DrateLix.Commands
{
    [Serializable]
    public class UpgradeVehicleCommand : ICommand
    {
        private ulong vehicleId;
        private string newVehicleSettingsId;
        
        /// <summary>
        /// Fetched again before each use rather than kept from construction or deserialization.
        /// </summary>
        private AirfieldStaffManager m_staffManager;

        public UpgradeVehicleCommand(ulong vehicleId, string newVehicleSettingsId)
        {
            this.vehicleId = vehicleId;
            this.newVehicleSettingsId = newVehicleSettingsId;
        }

        public bool CanBeDone(IBlackBoard commandBoard, out CommandBlocker reason)
        {
            RecheckManagers();

            reason = CommandBlocker.NoBlockers;
            return true;
        }

        public void Execute(IBlackBoard commandBoard)
        {
            RecheckManagers();
            // Maps the recorded id to the id the vehicle has in the current session and stores it,
            // so later calls use the mapped value.
            vehicleId = commandBoard.GetUpdatedEntityId(vehicleId);
            var vehicleToDestroy = m_staffManager.Get<AirfieldStaff>(vehicleId);
            var savedData = vehicleToDestroy.entity;
            savedData.PrepareToSave(vehicleToDestroy.transform);
            StaffSettings newSettings = m_staffManager.staffSettings[newVehicleSettingsId];
            // Random.Range with int bounds excludes the maximum, so with 3 prefabs the index is 0,
            // 1 or 2.
            int prefabIndex = UnityEngine.Random.Range(0, newSettings.prefabs.Length);
            string prefab = newSettings.prefabs[prefabIndex];
            savedData.prefabName = prefab;
            savedData.settingsId = newVehicleSettingsId;
            // The new model takes the old one's place in its parking and starts there as a new
            // vehicle with the same entity.
            savedData.isNew = true;
            // The parking is read before the old vehicle is destroyed, since the replacement has
            // to be added to that same parking.
            var parking = vehicleToDestroy.parking;
            parking.RemoveVehicle(vehicleToDestroy);
            m_staffManager.DestroyAndRemove(vehicleToDestroy);
            parking.AddVehicle(m_staffManager.CreateAndRegister(savedData));
        }

        public void UpdateData(IBlackBoard commandBoard)
        {
            // Called on clones made for re-recording, so the stored id matches the playing board.
            vehicleId = commandBoard.GetUpdatedEntityId(vehicleId);
        }

        private void RecheckManagers()
        {
            m_staffManager = DependencyResolver.Get<AirfieldStaffManager>();
        }

        public override string ToString()
        {
            return string.Format("UPGRADE VEHICLE {0}", vehicleId);
        }
    }
}
