/*
 * Checkpoint action for a security check whose verification step is a SecurityInternalAction. It
 * resolves the security checkpoint actor from the checkpoint id and returns false from UseGateway.
 * When its queue ends, it passes that checkpoint to the optional callback, which lets a caller
 * such as ActionMoveThroughGateways replan.
 */
using System;
using DrateLix.Game.Gateways;
using DrateLix.Game.Staff;

namespace DrateLix.Game.Actions
{
    public class ActionSecurityCheck : ActionCheckPoint
    {
        public static ActionSecurityCheck Create(IMover mover, ActionSecurityCheckEntity entity, System.Action<IGateway> bestOptionFinder = null)
        {
            return new ActionSecurityCheck(mover, entity, bestOptionFinder);
        }
        
        private System.Action<IGateway> m_bestFinder;

        private CheckPointSecurityCheck m_securityCheck;

        public ActionSecurityCheck(IMover mover, ActionSecurityCheckEntity entity, System.Action<IGateway> bestOptionFinder) : base(mover, entity, null)
        {
            this.m_securityCheck = ActorsManager.Get<CheckPointSecurityCheck>(entity.checkPointEntity.id);
            this.m_bestFinder = bestOptionFinder;
        }

        protected override bool UseGateway()
        {
            return false;
        }

        /// <summary>
        /// The base loader is tried first. Only an entity it returns null for that is a
        /// SecurityInternalActionEntity is rebuilt here, so saved verification steps come back
        /// after a load.
        /// </summary>
        protected override Action LoadAction(ActionEntity actionEntity)
        {
            Action loadedAction = base.LoadAction(actionEntity);
            if (loadedAction == null)
            {
                if (actionEntity is SecurityInternalAction.SecurityInternalActionEntity securityInternalActionEntity)
                {
                    return SecurityInternalAction.Create(m_mover, securityInternalActionEntity);
                }
            }

            return loadedAction;
        }

        protected override Action CreateVerificationAction()
        {
            return SecurityInternalAction.Create(this.m_mover, new SecurityInternalAction.SecurityInternalActionEntity(entity.checkPointEntity));
        }

        /// <summary>
        /// The callback may be null; false is returned either way.
        /// </summary>
        protected override bool QueueFinished()
        {
            m_bestFinder?.Invoke(this.m_securityCheck);
            return false;
        }

        [Serializable]
        public class ActionSecurityCheckEntity : ActionCheckPointEntity
        {
            public ActionSecurityCheckEntity(CheckPoint.CheckPointEntity checkPointEntity) : base(checkPointEntity)
            {
            }
        }
    }
}
