/*
 * Observer interface with paired callbacks for entering and leaving a scene.
 */
namespace Classes.Core
{
    public interface ISceneChangedObserver
    {
        void OnSceneEnter();
        void OnSceneExit();
    }
}
