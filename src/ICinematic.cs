/// <summary>
/// Cinematic with two commands, Action and Cut.
/// </summary>
public interface ICinematic
{
    void Action();
    void Cut();
}
