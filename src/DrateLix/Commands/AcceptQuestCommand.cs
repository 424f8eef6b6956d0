/*
 * Accepts a quest by name through the QuestManager, and the serializable command stores only that
 * name. CanBeDone asks the manager whether the quest can start and returns a blocker if not.
 * Execute then calls the manager's internal accept method without checking again, so CanBeDone has
 * to run first.
 */
using DrateLix.Utilities;

namespace DrateLix.Commands
{
    [System.Serializable]
    public class AcceptQuestCommand : ICommand
    {
        private string m_questName;

        public AcceptQuestCommand(string questName)
        {
            this.m_questName = questName;
        }

        public bool CanBeDone(IBlackBoard commandBoard, out CommandBlocker reason)
        {
            if (!DependencyResolver.Get<QuestManager>(true).CanStartQuest(m_questName))
            {
                reason = new CommandBlocker(4, "Quest is not completed yet " + m_questName);
                return false;
            }
            reason = CommandBlocker.NoBlockers;
            return true;
        }

        public void Execute(IBlackBoard commandBoard)
        {
            DependencyResolver.Get<QuestManager>(true).AcceptQuestInternal(m_questName);
        }

        public void UpdateData(IBlackBoard commandBoard)
        {
        }

        public override string ToString()
        {
            return "ACCEPT QUEST " + m_questName;
        }
    }
}
