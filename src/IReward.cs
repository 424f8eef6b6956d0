/// <summary>
/// Reward with display text and an icon name, whose Apply returns a bool.
/// </summary>
public interface IReward
{
    bool Apply();

    string text { get; }

    string iconName { get; }
}
