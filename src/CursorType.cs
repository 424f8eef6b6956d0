/// <summary>
/// Index into CursorManager's cursor list; the other cursors are the *CursorIndex values of Global.
/// </summary>
public enum CursorType
{
    Pointer
}
