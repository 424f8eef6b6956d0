/*
 * Schedules an airliner's rotors to start at a set game time. Execute registers a time event with
 * the TimeManager, and its callback looks the airliner up by id when the event fires. UpdateData
 * remaps the stored id through the command board. CanBeDone always succeeds.
 */
using System;
using DrateLix.Time;

namespace DrateLix.Commands
{
    [Serializable]
    public class StartRotorsCommand : ICommand
    {
        ulong m_airplaneId;
        DateTime m_time;
        
        public StartRotorsCommand(ulong airplaneId, DateTime time)
        {
            m_airplaneId = airplaneId;
            m_time = time;
            RecheckManagers();
        }

        public bool CanBeDone(IBlackBoard commandBoard, out CommandBlocker reason)
        {
            RecheckManagers();
            reason = CommandBlocker.NoBlockers;
            return true;
        }

        public void Execute(IBlackBoard commandBoard)
        {
            RecheckManagers();
            TimeEvent timeEvent = new TimeEvent(m_time, null, (current) =>
            {
                // The id is read when the event fires, not when Execute runs, so a remap done by
                // UpdateData in between is still honoured.
                var airliner = ActorsManager.Get<Airliners.Airliner>(m_airplaneId);
                airliner.StartRotors(true);
            });
            TimeManager.AddTimeEvent(timeEvent);
        }

        public void UpdateData(IBlackBoard commandBoard)
        {
            m_airplaneId = commandBoard.GetUpdatedEntityId(m_airplaneId);
        }

        void RecheckManagers()
        {

        }
    }
}
