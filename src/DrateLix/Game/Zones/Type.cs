/*
 * Zone categories: common, clear and international.
 */
namespace DrateLix.Game.Zones
{
    public enum Type
    {
        Common,
        Clear,
        International
    }
}
