/*
 * A serializable command that bulldozes whatever terminal object lies under a recorded click. It
 * stores the world position and the pick ray as plain vectors rather than an object reference, and
 * picks the object again when executed.
 */
using System;
using DrateLix.Commands;
using DrateLix.Structures;
using DrateLix.Utilities;
using UnityEngine;

namespace DrateLix.Terminal.Commands
{
    [Serializable]
    public class RemoveCommand : ICommand
    {
        SerializableVector3 worldPosition;
        SerializableVector3 rayOrigin;
        SerializableVector3 rayDirection;
        [NonSerialized]
        private FinanceManager m_financeManager;
        [NonSerialized]
        private Builders.Terminals.TerminalBuilder m_builder;
        public RemoveCommand(SerializableVector3 worldPosition , SerializableVector3 rayOrigin , SerializableVector3 rayDirection)
        {
            this.worldPosition = worldPosition;
            this.rayOrigin = rayOrigin;
            this.rayDirection = rayDirection;
            RecheckManagers();
        }
        public bool CanBeDone(IBlackBoard commandBoard, out CommandBlocker reason)
        {
            RecheckManagers();
            // No precondition is checked here; a pick that hits nothing is handled in Execute.
            reason = CommandBlocker.NoBlockers;
            return true;
        }

        public void Execute(IBlackBoard commandBoard)
        {
            RecheckManagers();

            var input = new InputManager.WorldInput(worldPosition, new Ray(rayOrigin, rayDirection), false);
            var obj = m_builder.TryGetClickableObject(input);
            // Nothing is destroyed if the ray no longer hits a clickable object.
            if (obj != null)
            {
                m_builder.Destroy(obj);
            }
            // The sound plays whether or not anything was removed.
            SoundManager.mainAudio.PlaySound("Play_Bulldoze_Road");
        }

        public void UpdateData(IBlackBoard commandBoard)
        {
        }
        
        void RecheckManagers()
        {
            // Both managers are looked up lazily because they are not serialized.
            if (m_financeManager == null)
            {
                m_financeManager = DependencyResolver.Get<FinanceManager>();
            }
            if (m_builder == null)
            {
                m_builder = DependencyResolver.Get<Builders.Terminals.TerminalBuilder>();
            }
        }
    }
}
