/*
 * Adds a timed block on one service of a flight: it records a flight id, a service type, the
 * service state and a time, and passes them to that flight's dispatcher.
 */
using System;
using DrateLix.Game;
using DrateLix.Utilities;

namespace DrateLix.Commands
{
    [System.Serializable]
    public class AddServiceTimeBlockerCommand : ICommand
    {
        private string m_flightId;
        private ServiceType m_serviceType;
        private BaseAirlinerService.State m_serviceState;
        private DateTime m_time;

        public AddServiceTimeBlockerCommand(string id, ServiceType service, BaseAirlinerService.State state, DateTime dateTime)
        {
            m_flightId = id;
            m_serviceType = service;
            m_serviceState = state;
            m_time = dateTime;
        }

        public bool CanBeDone(IBlackBoard commandBoard, out CommandBlocker reason)
        {
            // The only precondition is that the FlightDispatcherManager still knows the flight id.
            // Execute depends on this, because it calls TimeBlockService directly on the lookup
            // result.
            if (DependencyResolver.Get<FlightDispatcherManager>(true).Get(m_flightId) == null)
            {
                reason = new CommandBlocker(0, "no flight dispatcher has been found");
                return false;
            }
            reason = CommandBlocker.NoBlockers;
            return true;
        }

        public void Execute(IBlackBoard commandBoard)
        {
            DependencyResolver.Get<FlightDispatcherManager>(true).Get(m_flightId).TimeBlockService(m_serviceType, m_serviceState, m_time);
        }

        public void UpdateData(IBlackBoard commandBoard)
        {
        }
    }
}
