/*
 * A loader vehicle that attaches to an airliner section and tracks its cargo only as the integer
 * entity.load. LoadUnits and UnloadUnit change that count, and the other loading and work hooks do
 * nothing. Attach and detach actions are both built by ActionAttaching.Create from the serialized
 * AttachableUnit's setups.
 */
using DrateLix.Game.Actions;
using DrateLix.Structures;
using System;
using UnityEngine;

namespace DrateLix.Game.Staff
{
    public class AirfieldUldLoader : AirfieldStrategyStaff, IAttachingUnit, IMover, ILoadingVehicle
    {
        [UnityEngine.SerializeField] private AttachableUnit m_attachableUnit;
        public UnitTransferAnimation unitLoaderWorker;
        public SpotActor tugSpot;


        public AirfieldUldLoaderEntity entity => GetEntity<AirfieldUldLoaderEntity>();
        public AttachableUnit attachableUnit => m_attachableUnit;

        public void AttachingCompleted() { }

        public void DetachingCompleted() { }

        [Serializable]
        public class AirfieldUldLoaderEntity : AirfieldStrategyStaff.AirfieldStrategyStaffEntity
        {
            public int load = 0;

            public AirfieldUldLoaderEntity(string prefabName, string settingsId) : base(prefabName, settingsId)
            {
            }
        }
        public LoadActor.Settings plainSettings { get; set; }
        public LoadActor.Settings currentSettings { get; set; }
        /// <summary>
        /// Rounds the configured capacity up, so 3.1 gives 4.
        /// </summary>
        public int capacity => Mathf.CeilToInt(m_staffSettings.capacity);

        public int holdingUnits => entity.load;

        public Vector3 GetPosition() => GetTransform().position;

        public void PrepareToLoad()
        {
        }
        /// <summary>
        /// Adds the whole amount in one step.
        /// </summary>
        public void LoadUnits(int amount)
        {
            entity.load += amount;
        }
        public void FinishLoad()
        {
        }
        public void PrepareToUnload()
        {
        }
        /// <summary>
        /// Takes away exactly one unit per call.
        /// </summary>
        public void UnloadUnit()
        {
            entity.load--;
        }
        public void FinishUnload()
        {
        }

        public void PrepareToWork(JobType type)
        {

        }

        public void EndWork()
        {
        }

        /// <summary>
        /// Attach and detach differ only in which setup from attachableUnit is passed to
        /// ActionAttaching.Create.
        /// </summary>
        public Actions.Action CreateAttachAction(Airliners.Airliner airliner, AirlinerSection section)
        {
            return ActionAttaching.Create(this, airliner, section, attachableUnit.attachSetup);
        }
        public Actions.Action CreateDetachAction(Airliners.Airliner airliner, AirlinerSection section)
        {
            return ActionAttaching.Create(this, airliner, section, attachableUnit.detachSetup);
        }

        private void SetupUnitTransfer()
        {
            unitLoaderWorker.m_settings = m_staffSettings.loadSettings;
        }

        /// <summary>
        /// Calling this always throws NotSupportedException.
        /// </summary>
        public Requests.Blocker CreateCountBlocker(int x) => throw new System.NotSupportedException();
    }
}
