/// <summary>
/// Implemented by owners from which an Actor can be removed.
/// </summary>
public interface IActorOwner
{
    void RemoveActor(Actor actor);
}
