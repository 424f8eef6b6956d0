/// <summary>
/// Save contract that creates an object, saves to an untyped object and loads from one.
/// </summary>
public interface ISavableToObject
{
    void Create();
    void Load(object data);
    object Save();
}
