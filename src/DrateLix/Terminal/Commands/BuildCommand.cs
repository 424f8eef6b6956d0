/*
 * A serializable command that builds a room of a given type through the terminal builder. Only the
 * type id and the room entity are serialized; the builder and the cached build result are
 * non-serialized and recreated on demand.
 */
using System;
using DrateLix.Builders.Terminals;
using DrateLix.Commands;
using DrateLix.Structures;
using DrateLix.Utilities;

namespace DrateLix.Terminal.Commands
{
    [Serializable]
    public class BuildCommand : ICommand
    {
        private TypeId m_typeId;
        private Room.RoomEntity m_roomEntity;
        [NonSerialized]
        private TerminalBuilder m_builder;
        [NonSerialized]
        private BuildResult m_buildResult;
        public BuildCommand(TypeId typeId, Room.RoomEntity roomEntity)
        {
            m_typeId = typeId;
            m_roomEntity = roomEntity;
            RecheckManagers();
        }
        public bool CanBeDone(IBlackBoard commandBoard, out CommandBlocker reason)
        {
            RecheckManagers();
            // The check result is cached so that Execute can build from it without checking again.
            m_buildResult = m_builder.CanBuild(m_typeId, m_roomEntity, false);
            if (m_buildResult.errorResult.error)
            {
                reason = new CommandBlocker((int)CommandBlocker.Reason.WrongState, m_buildResult.errorResult.errorDescription);
                return false;
            }
            reason = CommandBlocker.NoBlockers;
            return true;
        }

        public void Execute(IBlackBoard commandBoard)
        {
            RecheckManagers();
            // This is null when CanBeDone has not run on this instance, including after
            // deserialization, so the check is done here.
            if (m_buildResult == null)
            {
                m_buildResult = m_builder.CanBuild(m_typeId, m_roomEntity, false);
            }
            m_builder.Build(m_buildResult);
            SoundManager.mainAudio.PlaySound("Play_Place_Road");
        }

        public void UpdateData(IBlackBoard commandBoard)
        {
        }
        
        void RecheckManagers()
        {
            // Resolves the builder lazily, since it is not serialized.
            if (m_builder == null)
            {
                m_builder = DependencyResolver.Get<TerminalBuilder>();
            }
        }
    }
}
