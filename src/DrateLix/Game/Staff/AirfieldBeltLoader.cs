/*
 * Models a belt-loader vehicle that fits both the attaching-unit and loading-vehicle contracts.
 * Attach and detach actions are built through ActionAttaching from the serialized AttachableUnit,
 * using its attach setup or its detach setup. Only the attach action is marked to ignore in-path
 * movement. The vehicle's position comes from its transform. Count blockers are not supported.
 */
using DrateLix.Game.Actions;
using DrateLix.Airliners;
using DrateLix.Requests;
using UnityEngine;
using static ActionAttaching;

namespace DrateLix.Game.Staff
{
    public sealed class AirfieldBeltLoader : AirfieldStrategyStaff, IAttachingUnit, ILoadingVehicle
    {
        [System.Serializable]
        public class AirfieldBeltLoaderEntity : AirfieldStrategyStaffEntity
        {
            public AirfieldBeltLoaderEntity(string prefabName, string settingsId) :
                base(prefabName, settingsId) { }
        }

        public SpotActor tugSpot;

        /// <summary>
        /// Supplies both attachSetup and detachSetup to the action factories below, so it must be
        /// assigned on the prefab or both factories fail with a null reference.
        /// </summary>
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

        public int capacity { get; }

        public int holdingUnits { get; }
        public float loadingInterval { get; }

        public float loadingDelay { get; }
        public float unloadingInterval { get; }

        public float unloadingDelay { get; }

        // beltloader
        public void PrepareToLoad()
        {
            
        }

        public void LoadUnits(int amount)
        {
           
        }

        public void FinishLoad()
        {
            
        }

        public void PrepareToUnload()
        {
            
        }

        public void UnloadUnit()
        {
            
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

        public Vector3 GetPosition()
        {
            // Reads the transform directly, while the bus and the catering truck report their
            // traffic agent's real-world position.
            return GetTransform().position;
        }

        public Action CreateAttachAction(Airliner airliner, AirlinerSection section)
        {
            var action = ActionAttaching.Create(this, airliner, section, attachableUnit.attachSetup);
            // Only the attach action gets this flag; the detach action below keeps the factory's
            // default.
            action.ignoreMoveInPath = true;
            return action;
        }

        public Action CreateDetachAction(Airliner airliner, AirlinerSection section)
        {
            return ActionAttaching.Create(this, airliner, section, attachableUnit.detachSetup);
        }

        public Blocker CreateCountBlocker(int x)
        {
            // Unlike AirfieldBus, this vehicle keeps no counter, so any caller that asks it for a
            // count blocker gets an exception.
            throw new System.NotSupportedException();
        }
    }
}
