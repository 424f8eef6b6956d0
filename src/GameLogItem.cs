/// <summary>
/// Kinds of passenger actions the passenger log records.
/// </summary>
public static class GameLogItem
{
    public enum Type
    {
        Queue,
        Move,
        Verification,
        SecurityInternal
    }
}
