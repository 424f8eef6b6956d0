/*
 * Single-method callback interface for a game-ready notification.
 */
namespace Classes.Core
{
    public interface GameReadyEvent
    {
        void OnGameReady();
    }
}
