/// <summary>
/// A button with a settable pushed state.
/// </summary>
public interface IPushButton
{
    bool pushed { get; set; }
}
