/// <summary>
/// Lifecycle hooks in three before-and-after pairs, around editing, destruction and moving.
/// </summary>
public interface IEditableObject
{
    void BeginEditing();
    void EndEditing();
    
    void WillBeDestroyed();
    void Destroyed();

    void WillBeMoved();
    void WasMoved();
}
