/// <summary>
/// Contract for actors that expose only a ulong identifier.
/// </summary>
public interface IActor
{
    ulong id { get; }
}
