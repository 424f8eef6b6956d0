/*
 * Contract for objects given a Unity late update call.
 */
namespace DrateLix.Utilities
{
    public interface IUnityLateUpdate
    {
        void UnityLateUpdate();
    }
}
