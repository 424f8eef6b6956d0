/// <summary>
/// A single render-time callback, OnRender.
/// </summary>
public interface IOnRender
{
    void OnRender();
}
