/*
 * A replayable command that swaps an airliner to another model. It saves the airliner's entity
 * data, points its settings at the new model's prefab, destroys it, and rebuilds it from the saved
 * data. It then restores the old prefab and broadcasts InitAfterLoadingBroadCast to the new
 * object.
 */
using System;
using DrateLix.Airliners;
using DrateLix.Time;
using DrateLix.Utilities;
using UnityEngine;

namespace DrateLix.Commands
{
    [Serializable]
    public class UpgradeAirlinerCommand : ICommand
    {
        private ulong vehicleId;
        private string aiplaneModel;
        
        /// <summary>
        /// Resolved again on each CanBeDone and Execute instead of keeping the earlier value.
        /// </summary>
        private AirplanesManager m_manager;

        public UpgradeAirlinerCommand(ulong vehicleId, string aiplaneModel)
        {
            this.vehicleId = vehicleId;
            this.aiplaneModel = aiplaneModel;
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
            // The translated id is kept, as UpdateData does.
            vehicleId = commandBoard.GetUpdatedEntityId(vehicleId);
            var aiplaneToDestroy = m_manager.Get<Airliner>(vehicleId);
            var savedData = aiplaneToDestroy.entity;
            // The airliner's own save step: its transform and agent data, and its savables (the sections), which the
            // rebuilt airliner loads.
            aiplaneToDestroy.PrepareToSave();
            // The model name is used as the key into the manager's settings.
            var newPrefab = m_manager.airplanesSettings[aiplaneModel].prefab;
            var oldPrefab = aiplaneToDestroy.airplaneSettings.prefab;
            aiplaneToDestroy.airplaneSettings.prefab = newPrefab; // will used on parselasd to retrieve correct setting
            // The save step above must run before this destroy so that the rebuilt airliner gets
            // its data. The prefab swap must stay in effect until CreateAndRegister has run.
            m_manager.DestroyAndRemove(aiplaneToDestroy);
            var created = m_manager.CreateAndRegister(savedData);
            // The old airliner's settings object gets its original prefab back once the new one
            // exists.
            aiplaneToDestroy.airplaneSettings.prefab = oldPrefab; // restore
            created.gameObject.BroadcastMessage("InitAfterLoadingBroadCast", SendMessageOptions.DontRequireReceiver);
        }

        public void UpdateData(IBlackBoard commandBoard)
        {
            vehicleId = commandBoard.GetUpdatedEntityId(vehicleId);;
        }

        private void RecheckManagers()
        {
            m_manager = DependencyResolver.Get<AirplanesManager>();
        }
    }
}
