/*
 * Checkpoint action for a one-way corridor. It resolves the corridor actor from the checkpoint id,
 * returns false from UseGateway, and when its queue ends hands the corridor to the callback it was
 * given. ActionMoveThroughGateways supplies FindBestGateway as that callback, so the walk can be
 * replanned.
 */
using DrateLix.Game.Gateways;

namespace DrateLix.Game.Actions
{
    public class ActionOneWay : ActionCheckPoint
    {
        public static ActionOneWay Create(IMover mover, ActionOneWayEntity entity, System.Action<IGateway> bestOptionFinder)
        {
            return new ActionOneWay(mover, entity, bestOptionFinder);
        }

        private System.Action<IGateway> m_bestFinder;

        private CheckPointOneWay m_oneWayCorridor;

        public ActionOneWay(IMover mover, ActionOneWayEntity entity, System.Action<IGateway> bestOptionFinder) : base(mover, entity, null)
        {
            this.m_oneWayCorridor = ActorsManager.Get<CheckPointOneWay>(entity.checkPointEntity.id);
            this.m_bestFinder = bestOptionFinder;
        }

        protected override bool UseGateway()
        {
            return false;
        }

        /// <summary>
        /// The callback may be null; false is returned either way.
        /// </summary>
        protected override bool QueueFinished()
        {
            m_bestFinder?.Invoke(m_oneWayCorridor);
            return false;
        }

        [System.Serializable]
        public class ActionOneWayEntity : ActionCheckPointEntity
        {
            public ActionOneWayEntity(CheckPoint.CheckPointEntity checkPointEntity) : base(checkPointEntity)
            {
            }
        }
    }
}
