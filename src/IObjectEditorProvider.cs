/// <summary>
/// Exposes the ObjectEditor tied to the implementer.
/// </summary>
public interface IObjectEditorProvider
{
    ObjectEditor objectEditor { get; }
}
