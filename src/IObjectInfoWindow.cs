/// <summary>
/// A window showing info for a clickable object, with a closed state and a query for its current
/// target.
/// </summary>
public interface IObjectInfoWindow
{
    bool ShowInfoFor(IClickableObject obj);
    bool IsShowingInfoFor(IClickableObject obj);

    bool isClosed { get; }
}
