/*
 * Contract for objects given a Unity per-frame update call.
 */
namespace DrateLix.Utilities
{
    public interface IUnityUpdate
    {
        void UnityUpdate();
    }
}
