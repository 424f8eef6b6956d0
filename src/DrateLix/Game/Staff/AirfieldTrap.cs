/*
 * Attachable staff unit that joins and leaves an airliner section through ActionAttaching, using
 * the attach and detach setups of its AttachableUnit. Once attaching completes it clears its queue
 * and rescans its route, and after a detach it only clears the queue. After loading from a save it
 * schedules the same scan through TimeManager and cancels it on destroy. Its ILoadingVehicle
 * members do nothing, and capacity and holdingUnits stay 0.
 */
using DrateLix.Game.Actions;
using DrateLix.Requests;
using DrateLix.Time;
using DrateLix.Utilities;
using System;
using System.Collections.Generic;
using UnityEngine;
using static DrateLix.Game.Actions.Action;

namespace DrateLix.Game.Staff
{
    public sealed class AirfieldTrap : AirfieldStrategyStaff, IAttachingUnit, IMover, ILoadingVehicle
    {
        [Serializable()]
        public class AirfieldTrapEntity : AirfieldStrategyStaffEntity
        {
            public AirfieldTrapEntity(string prefabName, string settingsId) : base(prefabName, settingsId)
            {

            }
        }

        public Pathfinding.Route route;
        public Pathfinding.PathNodeActor topNode;
        public Pathfinding.PathNodeActor bottomNode;
        public Queue queue;
        private AirfieldTrapEntity entity => GetEntity<AirfieldTrapEntity>();

        private DrateLix.Time.TimeEvent m_scanEvent;

        [SerializeField]
        private AttachableUnit m_attachableUnit;
        public AttachableUnit attachableUnit => m_attachableUnit;

        public void AttachingCompleted()
        {
            // The queue is reset before the route is scanned, so queue positions come from the
            // fresh scan.
            queue?.Clear();
            Scan();
        }

        public void DetachingCompleted()
        {
            queue?.Clear();
        }

        protected override void Start()
        {
            base.Start();
        }

        protected override void SetupFromSave()
        {
            base.SetupFromSave();
            // Defers the scan to a time event at 0 rather than scanning during setup; the handle
            // is kept so destruction can cancel it.
            m_scanEvent = TimeManager.AddTimeEvent(0f, Scan);
        }

        protected override void PrepareToDestroy()
        {
            // Removes any pending scan before base teardown, so Scan cannot run on a destroyed
            // unit.
            if(m_scanEvent != null)
            {
                TimeManager.RemoveTimeEvent(m_scanEvent);
                m_scanEvent = null;
            }
            base.PrepareToDestroy();
        }

        /// <summary>
        /// The optional parameter lets the same method serve as a TimeManager callback and as a
        /// direct call.
        /// </summary>
        private void Scan(TimeEvent timeEvent = null)
        {
            route.Scan();
            queue.ResetPositions();
        }

        public LoadActor.Settings plainSettings { get; set; }
        public LoadActor.Settings currentSettings { get; set; }
        /// <summary>
        /// Get-only with no initializer, so these stay 0.
        /// </summary>
        public int capacity { get; }
        public int holdingUnits { get; }

        public Vector3 GetPosition()
        {
            return GetTransform().position;
        }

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

        public Game.Actions.Action CreateAttachAction(DrateLix.Airliners.Airliner airliner, AirlinerSection section)
        {
            var action = ActionAttaching.Create(this, airliner, section, attachableUnit.attachSetup);
            // Only the attach action skips the move-in-path step; the detach action keeps the
            // default.
            action.ignoreMoveInPath = true;
            return action;
        }

        public Game.Actions.Action CreateDetachAction(DrateLix.Airliners.Airliner airliner, AirlinerSection section)
        {
            return ActionAttaching.Create(this, airliner, section, attachableUnit.detachSetup);
        }

        public Blocker CreateCountBlocker(int x) => throw new System.NotSupportedException();
    }
}
