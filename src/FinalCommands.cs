/*
 * Two serializable commands for flight contracts: one assigns a pending flight to a ramp actor,
 * and the other cancels a flight's contract. CanBeDone checks state through ContractsManager
 * before Execute runs. Only the accept command holds an entity id, so only its UpdateData remaps
 * an id through the blackboard.
 */
using Newtonsoft.Json;
using DrateLix.Commands;
using DrateLix.Game;
using DrateLix.Utilities;
using System;
using UnityEngine;


[Serializable]
public class AcceptFlightOnRampCommand : ICommand
{
    ulong m_rampId;
    readonly string m_flightId;

    /// <summary>
    /// Parameterless constructor marked for Newtonsoft.Json to use when it rebuilds the command
    /// from serialized data.
    /// </summary>
    [JsonConstructor]
    AcceptFlightOnRampCommand()
    {
    }

    public AcceptFlightOnRampCommand(ulong rampId, string flightId)
    {
        this.m_rampId = rampId;
        this.m_flightId = flightId;
    }

    public bool CanBeDone(IBlackBoard commandBoard, out CommandBlocker reason)
    {
        reason = CommandBlocker.NoBlockers;

        ContractsManager contractsManager = DependencyResolver.Get<ContractsManager>();
        // The pending check comes first, so a flight that is not pending is reported as WrongState
        // even when its contract or ramp is also missing.
        if (!contractsManager.IsPending(m_flightId))
        {
            reason = new CommandBlocker(CommandBlocker.Reason.WrongState, string.Format("Flight {0} is not pending ", m_flightId));
            return false;
        }

        var contract = m_flightId != null ? contractsManager.FindContractByFlightId(m_flightId) : null;
        if (ActorsManager.Get(commandBoard.GetUpdatedEntityId(m_rampId)) == null || contract == null)
        {
            // When the contract and the ramp are both missing, the message names the contract.
            reason = new CommandBlocker(CommandBlocker.Reason.ObjectNotFound, contract == null?"Contract " + m_flightId + " not found" : $"Ramp with id {m_rampId} not found");
            return false;
        }
        return true;
    }
    

    public void Execute(IBlackBoard commandBoard)
    {
        var flightsDataManager = DependencyResolver.Get<DrateLix.Game.FlightsDataManager>();
        var contractsManager = DependencyResolver.Get<ContractsManager>();

        // A missing settings entry is only logged; the assignment below still runs.
        if (!flightsDataManager.flightSettings.TryGetValue(m_flightId, out var flightSettings))
        {
            Debug.LogError("Couldn't find flight settings for flight id " + m_flightId);
        }

        // The ramp id is remapped again here, so Execute uses the current entity id even if
        // UpdateData was not called.
        ulong rampId = commandBoard.GetUpdatedEntityId(m_rampId);
        contractsManager.OnDemandAssigned(m_flightId, rampId);
    }


    public void UpdateData(IBlackBoard commandBoard)
    {
        m_rampId = commandBoard.GetUpdatedEntityId(this.m_rampId);
    }

    /// <summary>
    /// With flight F1 and ramp 7 this prints "ACCEPT F1 on 7"; the ramp id shown is the one
    /// UpdateData last stored.
    /// </summary>
    public override string ToString() => string.Format("ACCEPT {0} on {1}", m_flightId, m_rampId);
}

[Serializable]
public class DismissFlightCommand : ICommand
{
    readonly string m_flightId;

    [JsonConstructor]
    private DismissFlightCommand()
    {
    }

    public DismissFlightCommand(string flightId)
    {
        this.m_flightId = flightId;
    }

    public bool CanBeDone(IBlackBoard commandBoard, out CommandBlocker reason)
    {
        reason = CommandBlocker.NoBlockers;
        ContractsManager contractsManager = DependencyResolver.Get<ContractsManager>();
        // A null or empty id skips the lookup, so the command is blocked as ObjectNotFound.
        var contract = !string.IsNullOrEmpty(m_flightId) ? contractsManager.FindContractByFlightId(m_flightId) : null;
        if (contract == null)
        {
            reason = new CommandBlocker(CommandBlocker.Reason.ObjectNotFound, "no flight with name:" + m_flightId);
            return false;
        }
        return true;
    }

    public void Execute(IBlackBoard commandBoard)
    {

        var dispatcherManager = DependencyResolver.Get<FlightDispatcherManager>();
        var contractsManager = DependencyResolver.Get<ContractsManager>();

        //remove contract
        contractsManager.OnDemandCancelled(m_flightId);
    }

    /// <summary>
    /// There is nothing to remap, because the command holds only a flight id and no entity id.
    /// </summary>
    public void UpdateData(IBlackBoard commandBoard)
    {
    }

    public override string ToString() => $"DISSMISS {m_flightId}";
}
