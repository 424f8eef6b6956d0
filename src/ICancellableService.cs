/// <summary>
/// Minimal service status: whether the service was cancelled and whether it is done.
/// </summary>
public interface ICancellableService
{
    bool cancelled { get; }
    bool done { get; }
}
