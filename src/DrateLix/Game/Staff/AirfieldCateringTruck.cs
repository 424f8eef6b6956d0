/*
 * Models a catering truck that attaches to an airliner section and tracks its cargo only as an
 * integer count in entity.load. LoadUnits adds to the count, UnloadUnit removes one, and EndWork
 * resets it to zero. holdingUnits reports the count, and capacity rounds the settings value up.
 * Attach and detach actions come from ActionAttaching with the AttachableUnit's setups. Count
 * blockers are not supported.
 */
using DrateLix.Game.Actions;
using DrateLix.Airliners;
using DrateLix.Requests;
using UnityEngine;
using static ActionAttaching;

namespace DrateLix.Game.Staff
{
    public class AirfieldCateringTruck: AirfieldStrategyStaff, IAttachingUnit, ILoadingVehicle
    {
        [System.Serializable]
        public class AirfieldCateringTruckEntity : AirfieldStrategyStaffEntity
        {
            /// <summary>
            /// Here load is a running unit count, not the open/closed flag the bus uses.
            /// </summary>
            public int load;

            public AirfieldCateringTruckEntity(string prefabName, string settingsId) :
                base(prefabName, settingsId) { }
        }

        public AirfieldCateringTruckEntity entity => GetEntity<AirfieldCateringTruckEntity>();

        [SerializeField]
        private AttachableUnit m_attachableUnit;
        public AttachableUnit attachableUnit => m_attachableUnit;

        public void AttachingCompleted()
        {
        }

        public void DetachingCompleted()
        {
        }

        public LoadActor.Settings plainSettings { get; set; }
        public LoadActor.Settings currentSettings { get; set; }
        /// <summary>
        /// CeilToInt rounds up, so a setting of 12.2 gives a capacity of 13.
        /// </summary>
        public int capacity => Mathf.CeilToInt(m_staffSettings.capacity);

        public int holdingUnits => entity.load;
        public Blocker CreateCountBlocker(int x)
        {
            // This truck keeps no counter, so asking it for a count blocker throws.
            throw new System.NotSupportedException();
        }

        public UnityEngine.Vector3 GetPosition()
        {
            return trafficAgent.realWorldPosition;
        }

        public void PrepareToLoad()
        {

        }

        public void LoadUnits(int amount)
        {
            // Adds the whole batch at once, for example load 3 plus LoadUnits(5) gives 8.
            entity.load += amount;
        }

        public void FinishLoad()
        {

        }

        public void PrepareToUnload()
        {

        }

        public void UnloadUnit()
        {
            // Removes one unit per call, so unloading n units takes n calls.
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
            // Drops any units still on board when the job ends.
            entity.load = 0;
        }

        public Action CreateAttachAction(Airliner airliner, AirlinerSection section)
        {
            // Unlike the belt loader, the attach action keeps the factory's default for in-path
            // movement.
            return ActionAttaching.Create(this, airliner, section, attachableUnit.attachSetup);
        }

        public Action CreateDetachAction(Airliner airliner, AirlinerSection section)
        {
            return ActionAttaching.Create(this, airliner, section, attachableUnit.detachSetup);
        }
    }
}
