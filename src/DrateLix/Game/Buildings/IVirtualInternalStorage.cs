namespace DrateLix.Game.Buildings
{
    /// <summary>
    /// Marks a storage whose amounts are pooled virtually rather than held as objects.
    /// </summary>
    public interface IVirtualInternalStorage
    {
    }
}
