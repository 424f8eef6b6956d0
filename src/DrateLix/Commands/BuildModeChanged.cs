/*
 * Turns build mode on or off. Turning it on only pauses time. Turning it off resumes time and
 * refreshes systems that depend on the layout just built: the traffic route, resource contracts,
 * airliner parking links to runways, fresh editors in the ConstructionManager, checkpoint entrance
 * connections and gates, and finally the contract signable states.
 */
using DrateLix.Utilities;

using CPManager = CheckPointsManager;

namespace DrateLix.Commands
{
    [System.Serializable]
    public class BuildModeChanged : ICommand
    {
        private bool m_buildModeOn;

        public BuildModeChanged(bool isOn)
        {
            this.m_buildModeOn = isOn;
        }

        public bool CanBeDone(IBlackBoard commandBoard, out CommandBlocker reason)
        {
            reason = CommandBlocker.NoBlockers;
            return true;
        }

        public void Execute(IBlackBoard commandBoard)
        {
            if (m_buildModeOn)
            {
                Time.TimeManager.Pause();
            }
            else
            {
                Time.TimeManager.Resume();
            }

            if (!m_buildModeOn)
            {
                DependencyResolver.Get<TrafficSystem.TrafficSystemManagerSystem>().RegenerateRoute();
                DependencyResolver.Get<SuppliesManagement.ResourceContractManager>().BuildModeChanged(m_buildModeOn);
                DependencyResolver.Get<Game.Buildings.AirfieldBuildingsManager>().GetAirfieldBuildings(typeof(Game.Buildings.AirlinerParking))?.ForEach(airfieldBuilding => (airfieldBuilding as Game.Buildings.AirlinerParking).CheckConnectionsWithRunways());
                DependencyResolver.Get<ConstructionManager>().RemoveFreshEditors();

                var checkpointManager = DependencyResolver.Get<CPManager>();
                // Entrance connections are refreshed before gate availability is checked, so the
                // warning reflects the current layout.
                checkpointManager.UpdateEntranceConnections();

                if (!checkpointManager.CheckGatesAvailability())
                {
                    NotificationManager.ShowWarning(NotificationData.Type.Flight, LocalizationManager.GetLocalized("ONE_OR_MORE_GATES_DONT_HAVE_VALID_ENTRANCE_CAPTION"), LocalizationManager.GetLocalized("ONE_OR_MORE_GATES_DONT_HAVE_VALID_ENTRANCE_MESSAGE"));
                }

                // This resolves the same CheckPointsManager type as the CPManager alias above.
                // Inside this branch the value passed is always false.
                CheckPointsManager cpManager = DependencyResolver.Get<CheckPointsManager>();
                cpManager.BuildModeChanged(m_buildModeOn);

                // Contract states for both resource-line kinds are recomputed last, after the
                // layout-dependent systems above have been refreshed.
                var state = ContractsManager.SignableState.ResourceLine | ContractsManager.SignableState.NoNeedResourceLine;
                DependencyResolver.Get<ContractsManager>().RequestContractStateUpdate(state);
            }
        }

        public void UpdateData(IBlackBoard commandBoard)
        {
        }

        public override string ToString()
        {
            return "CHANGE BUILD MODE to " + (m_buildModeOn ? "On" : "Off");
        }
    }
}
