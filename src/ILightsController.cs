/// <summary>
/// Switches global lights, takes per-frame updates, and exposes a manual-block flag and an
/// update-needed flag.
/// </summary>
public interface ILightsController
{
    void TurnGlobalLights(bool on);
    void FrameUpdate(float dt);

    bool manuallyBlockLights { get; set; }
    bool requireUpdate { get; }
}
