/// <summary>
/// Road network agent that also exposes a settings id and its Actor.
/// </summary>
public interface IRoadNetworkActorAgent : IRoadNetworkAgent
{
    string settingsId { get; }

    Actor actor { get; }      
}
