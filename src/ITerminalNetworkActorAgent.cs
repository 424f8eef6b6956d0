/*
 * Terminal network agent extended with a settings id and its Actor.
 */
using UnityEngine;

public interface ITerminalNetworkActorAgent : ITerminalNetworkAgent
{
    string settingsId { get; }

    Actor actor { get; }
}
