/*
 * Starts or stops the work of one building, identified by entity id. The id goes through the
 * command board's GetUpdatedEntityId both when checking and when executing, and UpdateData stores
 * the remapped id. After the change, the ContractsManager is asked to refresh its resource-line
 * signable states.
 */
namespace DrateLix.Commands
{
    [System.Serializable]
    public class ChangeBuildingStateCommand : ICommand
    {

        public enum State
        {
            Stop = 0,
            Start = 1
        }

        private ulong m_entityId;
        private State m_state;

        public ChangeBuildingStateCommand(ulong entityId, State newState)
        {
            this.m_entityId = entityId;
            this.m_state = newState;
        }

        public bool CanBeDone(IBlackBoard commandBoard, out CommandBlocker reason)
        {
            // The check needs an object editor for the remapped id in the ConstructionManager.
            // Without one, the command is blocked with ObjectNotFound.
            ulong id = commandBoard.GetUpdatedEntityId(m_entityId);
            if (DrateLix.Utilities.DependencyResolver.Get<ConstructionManager>(true).GetObjectEditor(id) == null)
            {
                reason = new CommandBlocker(CommandBlocker.Reason.ObjectNotFound, string.Format("no object with id {0}", id));
                return false;
            }
            reason = CommandBlocker.NoBlockers;
            return true;
        }

        public void Execute(IBlackBoard commandBoard)
        {
            ulong id = commandBoard.GetUpdatedEntityId(m_entityId);
            var objectEditor = DrateLix.Utilities.DependencyResolver.Get<ConstructionManager>(true).GetObjectEditor(id);
            if (objectEditor != null)
            {
                if (m_state == State.Start)
                {
                    objectEditor.StartWorking();
                }
                else
                {
                    objectEditor.StopWorking();
                }
            }
            else
            {
                UnityEngine.Debug.LogError(string.Format("No object editor for entityId {0}, state {1}", id, m_state));
            }
            // The contract state update is requested even when no editor was found and nothing
            // changed.
            var state = ContractsManager.SignableState.ResourceLine | ContractsManager.SignableState.NoNeedResourceLine;
            DrateLix.Utilities.DependencyResolver.Get<ContractsManager>().RequestContractStateUpdate(state);
        }

        public void UpdateData(IBlackBoard commandBoard)
        {
            // Stores the remapped id so later calls start from it.
            m_entityId = commandBoard.GetUpdatedEntityId(m_entityId);
        }

        public override string ToString()
        {
            return string.Format("CHANGE STATE of  {0} to {1}", m_entityId, m_state);
        }
    }
}
