/*
 * Waits until game time reaches a finish time, then calls Done. The action and its entity are both
 * pooled in static ReusableObjects pools. Create takes a pooled instance when one is available and
 * rebinds it to the new entity, and Release returns the entity and then the action to their pools.
 */
using System;
using DrateLix;
using DrateLix.Core;
using DrateLix.Time;

namespace DrateLix.Game.Actions
{
    public class ActionWait : Action, IReusableObject
    {
        private static ReusableObjects m_reusableObjects = new ReusableObjects(false);

        /// <summary>
        /// Kept next to the base entity so Update can read finishTime without a cast; on a pooled
        /// instance Create sets both.
        /// </summary>
        public ActionWaitEntity m_selfEntity;
        public static ActionWait Create(DateTime finishTime)
        {
            return Create(ActionWaitEntity.Create(finishTime));
        }

        public static ActionWait Create(ActionWaitEntity entity)
        {
            if (!m_reusableObjects.TryGetObject(out ActionWait anim))
                anim = new ActionWait(entity);
            else
            {
                anim.entity = entity;
                anim.m_selfEntity = entity;
            }

            return anim;
        }

        #region Entity

        [Serializable]
        public class ActionWaitEntity : ActionEntity, IReusableObject
        {
            private static ReusableObjects m_reusableObjects = new ReusableObjects(false);

            public DateTime finishTime;
            /// <summary>
            /// A pooled entity gets a new id and finish time; otherwise a new one is constructed.
            /// </summary>
            public static ActionWaitEntity Create(DateTime finishTime)
            {
                if (!m_reusableObjects.TryGetObject(out ActionWaitEntity entity))
                    entity = new ActionWaitEntity(finishTime);
                else
                {
                    entity.id = Entities.GetNextId();
                    entity.finishTime = finishTime;
                }
                return entity;
            }

            private ActionWaitEntity(DateTime finishTime)
            {
                this.finishTime = finishTime;
            }

            public override void Release()
            {
                base.Release();
                m_reusableObjects.Release(this);
            }
        }

        #endregion

        public ActionWait(ActionWaitEntity entity) : base(entity)
        {
            m_selfEntity = entity;
        }

        #region Release

        /// <summary>
        /// Releases the entity before pooling the action; neither should be used after this.
        /// </summary>
        public override void Release()
        {
            base.Release();
            m_selfEntity.Release();
            m_reusableObjects.Release(this);
        }

        #endregion

        public override void Update()
        {
            base.Update();

            // Checked every update, so the action ends on the first frame at or after finishTime.
            if (TimeManager.Now >= m_selfEntity.finishTime)
                Done();
        }
        
        public void Reset()
        {
        }
    }
}
