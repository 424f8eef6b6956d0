/*
 * Contract for objects that draw their own gizmos when asked.
 */
namespace DrateLix.Utilities
{
    public interface IDrawGizmos
    {
        void OnDrawGizmos();
    }
}
