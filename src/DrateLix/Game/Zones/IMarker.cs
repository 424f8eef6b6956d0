
/*
 * Callback contract notified when a Marker is added or removed.
 */
namespace DrateLix.Game.Zones
{ 
    public interface IMarker
    {
        void MarkerHasBeenAdded(Marker marker);
        void MarkerHasBeenRemoved(Marker marker);
    }
}
