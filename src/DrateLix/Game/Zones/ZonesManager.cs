/*
 * Marker components add themselves to the static MarkersManager set when initialised and remove
 * themselves before being destroyed. Each add or removal is announced to the IMarker observers. In
 * the editor, each marker is drawn as a small green sphere.
 */
using System.Collections.Generic;
using UnityEngine;
using DrateLix.Utilities;

namespace DrateLix.Game.Zones
{
    public class Marker : GameComponent
    {
        public Type type;

        protected override void Init()
        {
            base.Init();
            MarkersManager.Add(this);
        }

        protected override void PrepareToDestroy()
        {
            base.PrepareToDestroy();
            MarkersManager.Remove(this);
        }

        #region Gizmos

        protected override void OnDrawGizmos()
        {
            base.OnDrawGizmos();
            Gizmos.color = Color.green;
            // A sphere of radius 0.3 world units drawn at the marker's position.
            Gizmos.DrawSphere(transform.position, 0.3f);
        }

        #endregion
    }

    public static class MarkersManager
    {
        public static HashSet<Marker> markers = new HashSet<Marker>();

        #region Public methods

        public static void Add(Marker marker)
        {
            markers.Add(marker);
            // Observers are notified even when the marker was already in the set and HashSet.Add
            // changed nothing.
            ObserversManager<IMarker>.ForEach(item => item.MarkerHasBeenAdded(marker));
        }

        public static void Remove(Marker marker)
        {
            markers.Remove(marker);
            // Observers likewise hear of a removal even if the marker was not in the set.
            ObserversManager<IMarker>.ForEach(item => item.MarkerHasBeenRemoved(marker));
        }

        #endregion
    }
}
