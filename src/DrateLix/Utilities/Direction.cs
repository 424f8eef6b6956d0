/*
 * Four directions, listed counterclockwise starting from Right.
 */
namespace DrateLix.Utilities
{
    public enum Direction
    {
        Right,
        Up,
        Left,
        Down
    }
}
