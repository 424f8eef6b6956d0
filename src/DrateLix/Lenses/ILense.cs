/*
 * Toggleable lens: an activation flag, Activate and Deactivate, and an Update step.
 */
namespace DrateLix.Lenses
{
    public interface ILense
    {
        /// <summary>
        /// 激活状况
        /// </summary>
        bool activated { get; }
        void Activate();
        void Update();
        void Deactivate();
    }
}
