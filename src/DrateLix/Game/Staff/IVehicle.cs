/*
 * Read-only vehicle description: id, space taken, name, settings id and icon path.
 */
namespace DrateLix.Game.Staff
{
    public interface IVehicle
    {
        ulong entityId { get; }
        int spaceOccupied { get; }

        string name { get; }
        string settingsId { get; }
        string iconPath { get; }
    }
}
