/*
 * Claims a quest's reward through the QuestManager, and the command stores only the quest name.
 * CanBeDone returns a blocker when the manager says the reward can't be accepted. Execute calls
 * AcceptReward without repeating that check, so the check belongs before execution. UpdateData
 * does nothing because the command holds no entity id.
 */
using DrateLix.Utilities;

namespace DrateLix.Commands
{
    [System.Serializable]
    public class AcceptRewardCommand : ICommand
    {
        private string m_questName;

        public AcceptRewardCommand(string questName)
        {
            this.m_questName = questName;
        }

        public bool CanBeDone(IBlackBoard commandBoard, out CommandBlocker reason)
        {
            if (!DependencyResolver.Get<QuestManager>(true).CanAcceptReward(m_questName))
            {
                reason = new CommandBlocker(4, "Quest is not completed yet " + m_questName);
                return false;
            }
            reason = CommandBlocker.NoBlockers;
            return true;
        }

        public void Execute(IBlackBoard commandBoard)
        {
            DependencyResolver.Get<QuestManager>(true).AcceptReward(m_questName);
        }

        public void UpdateData(IBlackBoard commandBoard)
        {
        }

        public override string ToString()
        {
            return "ACCEPT REWARD " + m_questName;
        }
    }
}
