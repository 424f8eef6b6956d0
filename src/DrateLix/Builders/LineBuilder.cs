/*
 * Declares an empty `GameComponent` subclass with no members.
 */
namespace DrateLix.Builders
{
    public class LineBuilder : GameComponent
    {
    }
}
