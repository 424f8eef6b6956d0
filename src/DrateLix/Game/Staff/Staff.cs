/*
 * Abstract base for staff actors: it joins a movable actor to its movement and staff settings,
 * exposes its saved StaffEntity, and implements IExecutor with request hooks that do nothing by
 * default. Subclasses override those hooks to react when a request starts, finishes, is cancelled
 * or leaves them free, and may narrow which requests they accept.
 */
using System;
using DG.Tweening;
using DrateLix.Game;
using DrateLix.Game.Actions;
using DrateLix.Requests;
using Settings;
using DrateLix.Utilities;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.UI;
using Random = System.Random;

namespace DrateLix.Game.Staff
{
    public abstract class Staff : MovableActor, IExecutor
    {
        public Settings.MovableUnitsSettings moveSettings;
        public IHabitat habitat;
        protected StaffSettings m_staffSettings;
        public StaffSettings staffSettings
        {
            get { return m_staffSettings; }
            set { m_staffSettings = value; }
        }

        /// <summary>
        /// Movement speed is taken straight from the configured maximum velocity, so changing
        /// moveSettings changes speed at once.
        /// </summary>
        public override float speed => moveSettings.maxVelocity;

        /// <summary>
        /// The getter reads the base-class entity cast as StaffEntity through GetEntity; the setter
        /// writes the base field m_entity directly.
        /// </summary>
        public StaffEntity entity
        {
            get { return GetEntity<StaffEntity>(); }
            set { m_entity = value; }
        }

        /// <summary>
        /// Yields null instead of throwing when no entity is attached.
        /// </summary>
        public string settingsId => entity?.settingsId;

        public ActorEntity GetExecutorEntity()
        {
            return entity;
        }

        public virtual void StartWithRequest(Request request)
        {
        }

        public virtual void RequestHasBeenFinished(Request request)
        {
        }

        public virtual void RequestHasBeenCancelled(Request request)
        {
        }

        /// <summary>
        /// Accepts every request unless a subclass overrides it.
        /// </summary>
        public virtual bool CanTakeRequest(Request request)
        {
            return true;
        }

        public virtual void FreeTime()
        {
        }

        /// <summary>
        /// Saved form of a staff member: prefab name and settings id come from the constructor,
        /// while habitatId is not set there and starts at 0.
        /// </summary>
        [Serializable]
        public class StaffEntity : MovableActorEntity, ISettingsIdProvider
        {
            public StaffEntity(string prefabName, string settingsId)
            {
                this.prefabName = prefabName;
                this.settingsId = settingsId;
            }

            public string prefabName;
            public string settingsId;
            public ulong habitatId;

            /// <summary>
            /// Satisfies ISettingsIdProvider by returning the stored settingsId field unchanged.
            /// </summary>
            public string GetSettingsId() => settingsId;
        }
    }


}
