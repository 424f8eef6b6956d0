/// <summary>
/// Checks whether a key is known and lists the available keys along with the current key's index.
/// </summary>
public interface IKeyObserver
{
    bool Contains(string key);
    string[] GetAvailableKeys(string currentKey, out int currentKeyIndex);
}
