/*
 * Holds the shared active floor: setting floor clamps it, moves the grid projector's parent to
 * that floor's height, then notifies ActiveFloorHasChangedEvent subscribers.
 */
using System;
using DrateLix.Utilities;

namespace DrateLix.Builders.Terminals
{
    public static class TerminalBuilderSetup
    {
        public static Action<int> ActiveFloorHasChangedEvent;

        private static int m_floor;
        public static int floor
        {
            get
            {
                return m_floor;
            }
            set
            {
                // Clamps into 0..maxFloor-1; with maxFloor 3, 5 becomes 2 and -1 becomes 0. An
                // unchanged result returns early, with no move and no event.
                var correctFloor = Math.Min(maxFloor - 1, Math.Max(0, value));
                if (correctFloor == m_floor)
                {
                    return;
                }
                
                m_floor = correctFloor;

                var gridProjector = DependencyResolver.Get<TerrainManager>(true).gridProjector.transform.parent;
                var terminalBuilder = DependencyResolver.Get<TerminalBuilder>(true);
                
                gridProjector.transform.position = new UnityEngine.Vector3(gridProjector.transform.position.x, m_floor * terminalBuilder.contentProvider.floorHeight, gridProjector.transform.position.z);
               
                ActiveFloorHasChangedEvent?.Invoke(correctFloor);
            }
        }

        public static int maxFloor = 1;
    }
}
