/// <summary>
/// Marks a tool that, while active, keeps the top panel from switching categories.
/// </summary>
public interface ITopPanelBlocker
{
}
