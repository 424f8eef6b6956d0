/*
 * Contract for objects ticked by the game's own update step.
 */
namespace DrateLix.Utilities
{
    public interface IGameUpdate
    {
        void GameUpdate();
    }
}
