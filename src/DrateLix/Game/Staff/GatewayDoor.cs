/*
 * Makes a door a pathfinding gateway that passengers walk through on the human route. It registers
 * with GatewaysManager in Init and unregisters in PrepareToDestroy. An action is either rebuilt
 * from a saved move entity or made fresh as a walk to the door. A new move entity holds a path
 * from the entrance point to the door.
 */
using Pathfinding;

namespace DrateLix.Game.Staff
{
    using System;
    using UnityEngine;
    using Gateways;
    using Actions;
    using Utilities;
    using static DrateLix.Game.Gateways.Gateway;
    using Action = DrateLix.Game.Actions.Action;
    using ActionEntity = DrateLix.Game.Actions.Action.ActionEntity;

    public class GatewayDoor : CheckPointStaff, IGateway
    {
        [Serializable]
        public class GatewayDoorEntity : CheckPointStaffEntity
        {
            public GatewayDoorEntity(State state, string prefabName) : base(state, prefabName)
            {
            }

            public GatewayDoorEntity (string prefabName) : base(State.Free, prefabName)
            {
               
            }
        }
        /// <summary>
        /// Entrance point in the door's local space; it is converted to world space for paths and
        /// for the gizmo.
        /// </summary>
        [SerializeField]
        Vector3 m_entrancePosition;

        public Gateway.Type gatewayType => Gateway.Type.Door;

        protected override void Init()
        {
            base.Init();

            GatewaysManager.Add(this);
        }

        protected override void PrepareToDestroy()
        {
            base.PrepareToDestroy();

            GatewaysManager.Remove(this);
        }

        public Action CreateAction(IMover mover, Action<IGateway> bestgateway, GlobalEntity entity)
        {
            var humanRoute = DependencyResolver.Get<RoutesManager>().Get(Route.Type.Human);
            // Resumes a move on the human route from the given entity; the as cast turns an entity
            // of another type into null.
            return ActionMoveAsync.Create(mover, humanRoute, entity as ActionMoveAsync.ActionMoveAsyncEntity);
        }

        public Action CreateAction(IMover mover, Action<IGateway> bestgateway)
        {
            var humanRoute = DependencyResolver.Get<RoutesManager>().Get(Route.Type.Human);

            var destination = transform.position;
            // A fresh action walks the mover to the door's own position, using the mover's path
            // mask.
            return MoveHelper.GoToPointAction(mover,humanRoute,destination, mover.mask);
        }

        public ActionEntity CreateActionEntity(IMover mover)
        {
            // The path runs from the entrance point, turned into world space by the door
            // transform, to the door position.
            return new ActionMoveAsync.ActionMoveAsyncEntity(PathInfo.Create(transform.localToWorldMatrix.MultiplyPoint(m_entrancePosition), transform.position, true, mover.mask));
        }

        public Vector3 UpdateEntryPoint(Vector3 entryPoint)
        {
            // Doors keep the proposed entry point unchanged, and any mover may use them.
            return entryPoint;
        }

        public bool CanExecuteAction(IMover mover) => true;

        public override bool Removable()
        {
            return true;
        }

        void OnDrawGizmosSelected()
        {
            Gizmos.DrawCube(transform.localToWorldMatrix.MultiplyPoint(m_entrancePosition), Vector3.one / 3); // just a little something in case you lost this guy
        }
    }
}
