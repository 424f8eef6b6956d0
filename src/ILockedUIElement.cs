/// <summary>
/// A UI element named by its locker, which can be switched active or inactive.
/// </summary>
public interface ILockedUIElement
{
    string lockerName { get; }

    void SetActive(bool active);
}
