/*
 * Spawns an airliner of a named type on a ramp's inbound taxiway and hands it to that ramp's
 * parking. CanBeDone checks the type against the airplane settings and the spawn tool's prefab
 * lookup, resolves and signs the optional flight contract, and checks that the ramp has an actor.
 * Execute repeats the prefab lookup, builds a one-span trip from the lane start to the parking
 * spot, creates the airliner, starts its trip, aligns its transform with the traffic agent and
 * registers it with the parking. Execute reads the ramp actor and parking without null checks, so
 * it depends on CanBeDone having passed first.
 */
using System;
using DrateLix.Time;
using DrateLix.Airliners;
using UnityEngine;
using TrafficSystem;
using static TrafficSystem.VehicleAgent;
using DrateLix.Game.Buildings;
using DrateLix.Utilities;
using Pathfinding;
using Newtonsoft.Json;

namespace DrateLix.Commands
{
    [Serializable]
    public class AirlinerSpawnCommand : ICommand
    {
        /// <summary>
        /// Only the ramp number is handed to the query; CanBeDone and Execute both read the ramp
        /// actor through it.
        /// </summary>
        readonly AgentSpawnTool.RampActorQuery m_rampActorQuery;
        readonly string m_airlinerTypeName;
        readonly string m_flightName;

        [NonSerialized] Airliner m_airliner;
        /// <summary>
        /// Set by CanBeDone only when a flight name is given, and not serialized.
        /// </summary>
        [NonSerialized] Contract m_contract;

        /// <summary>
        /// Marked as the constructor Newtonsoft.Json uses when it restores the command.
        /// </summary>
        [JsonConstructor]
        AirlinerSpawnCommand()
        {
        }

        public AirlinerSpawnCommand(int rampNumber, string airlinerTypeName, string flightName)
        {
            m_rampActorQuery = new AgentSpawnTool.RampActorQuery(rampNumber);
            m_airlinerTypeName = airlinerTypeName;
            m_flightName = flightName;
        }

        public bool CanBeDone(IBlackBoard commandBoard, out CommandBlocker reason)
        {
            reason = CommandBlocker.NoBlockers;

            // The type name must have an entry in the airplane settings; the settings value itself
            // is not used here.
            if (!DependencyResolver.Get<AirplanesManager>().airplanesSettings.TryGetValue(m_airlinerTypeName, out var airplaneSettings))
            {
                reason = new CommandBlocker(CommandBlocker.Reason.ObjectNotFound,
                    $"No airplane settings found for '{m_airlinerTypeName}'");
                return false;
            }

            // A type with settings can still have no prefab or settings id in the spawn tool, so
            // both are checked separately.
            var (prefabname, settingsId, agentType) = AgentSpawnTool.GetPrefabAndSettingsForAgentType(m_airlinerTypeName);

            if (prefabname == null || settingsId == null)
            {
                reason = new CommandBlocker(CommandBlocker.Reason.ObjectNotFound,
                    $"No prefab or settingsId found for  - '{m_airlinerTypeName}'");
                return false;
            }

            // RoadStaff agents go through the same lookup but are not airliners, so they are
            // rejected.
            if (agentType == PathNode.Mask.RoadStaff)
            {
                reason = new CommandBlocker(CommandBlocker.Reason.WrongState,
                    $"Specified airlinerTypeName - '{m_airlinerTypeName}' is not airliner agent");
                return false;
            }

            // A null or empty flight name means no contract is needed. Otherwise the contract is
            // looked up by that id, and an unsigned one is signed here, so this check changes game
            // state even if the ramp check below fails.
            if (!string.IsNullOrEmpty(m_flightName))
            {
                var contractsManager = DependencyResolver.Get<ContractsManager>();
                m_contract = m_flightName != null ? contractsManager.FindContractById(m_flightName) : null;

                if (m_contract != null && m_contract.state != Contract.State.signed)
                    contractsManager.SignContract(m_contract);
            }

            // Fails when the ramp has no actor, or when a flight name was given but no contract
            // matched it; the message text depends only on whether m_contract is null.
            if (m_rampActorQuery.actor == null || (!string.IsNullOrEmpty(m_flightName) && m_contract == null))
            {
                reason = new CommandBlocker(CommandBlocker.Reason.ObjectNotFound,
                (m_contract == null ? "Contract not found" : $"Ramp with number {m_rampActorQuery.rampNumber}"));
                return false;
            }

            return true;
        }

        public void Execute(IBlackBoard commandBoard)
        {
            // Only settingsId is used from this lookup; it becomes the new airliner entity's
            // settings.
            var (prefabname, settingsId, agentType) = AgentSpawnTool.GetPrefabAndSettingsForAgentType(m_airlinerTypeName);
            var parking = m_rampActorQuery.actor.GetComponent<AirlinerParking>();
            // The trip runs along the inbound taxiway lane from offset 0 to the offset that
            // GetDestinationForPoint returns for the parking spot.
            Lane spawnLane = parking.inBoundTaxiWay.road.LaneWithRoadDirection();
            float destinationPoint = spawnLane.GetDestinationForPoint(parking.airlinerParkingSpot.position);

            var trafficSystem = DependencyResolver.Get<TrafficSystemManagerSystem>();
            DependencyResolver.Get<AirplanesManager>().airplanesSettings.TryGetValue(m_airlinerTypeName, out var airplaneSettings);
            var vehicleTrip = new Trip(new LaneSpan[] { new LaneSpan(spawnLane, 0, destinationPoint) }, -1);

            var airlinerEntity = new Airliner.AirlinerEntity(settingsId, string.Empty, string.Empty, string.Empty);
            var airliner = DependencyResolver.Get<AirplanesManager>().CreateAirliner(airlinerEntity);
            var trafficAgent = airliner.trafficAgent;
            trafficSystem.trafficSystem.StartTripForAgent(trafficAgent, vehicleTrip);

            // The transform is copied from the agent after StartTripForAgent, so it reflects the
            // agent's state once the trip has begun.
            airliner.transform.position = trafficAgent.worldPosition;
            // For an agent moving backward the direction is negated, so the model always looks
            // along its direction of travel.
            airliner.transform.rotation = Quaternion.LookRotation(
                trafficAgent.movingDirection == MovingDirection.forward ? trafficAgent.direction : -trafficAgent.direction);

            parking.SetAirliner(airliner);
        }

        public void UpdateData(IBlackBoard commandBoard)
        {
        }
    }
}
