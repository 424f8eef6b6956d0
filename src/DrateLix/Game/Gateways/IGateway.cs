/*
 * Contract for gateways that report their type and entity id, adjust entry points, check movers
 * and create game actions for them.
 */
using System;
using Settings;
using DrateLix.Game.Actions;
using UnityEngine;
using Action = DrateLix.Game.Actions.Action;

namespace DrateLix.Game.Gateways
{
    public interface IGateway
    {
        Gateway.Type gatewayType { get; }

        /// <summary>
        /// The return type is the game Action through the alias, while Action&lt;IGateway&gt; binds
        /// to System.Action&lt;T&gt;, because an alias never matches a generic name.
        /// </summary>
        Action CreateAction(IMover mover, Action<IGateway> bestgateway, GlobalEntity entity);
        Action CreateAction(IMover mover, Action<IGateway> bestgateway);

        Action.ActionEntity CreateActionEntity(IMover mover);

        Vector3 UpdateEntryPoint(Vector3 entryPoint);
        bool CanExecuteAction(IMover mover);

        ulong GetEntityId();
    }
}
