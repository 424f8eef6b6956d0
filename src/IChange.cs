/// <summary>
/// A reversible change that is applied, undone and redone against a receiver of type T.
/// </summary>
public interface IChange<T>
{
    void Apply(T receiver);
    void Undo(T receiver);
    void Redo(T receiver);
}
