/*
 * Check point variant that gives the facility window one content layout, whose prefab list holds
 * the inherited contentLayoutPrefab followed by the "MockCheckPoint" prefab name.
 */
using System.Collections.Generic;

namespace Classes.Game.Actors
{
    public class MockCheckPoint : CheckPoint, FacilityWindow.IContentLayoutProvider
    {
        [System.Serializable]
        public class MockCheckPointEntity : CheckPointEntity
        {
            /// <summary>
            /// Passes the settings id straight to the base entity.
            /// </summary>
            public MockCheckPointEntity(string settingsId) : base(settingsId)
            {
            }
        }

        public List<FacilityWindow.ContentLayoutInfo> GetContentLayoutPrefabs()
        {
            return new List<FacilityWindow.ContentLayoutInfo>
            {
                new FacilityWindow.ContentLayoutInfo
                {
                    layoutPrefabs = new List<string> { contentLayoutPrefab, "MockCheckPoint" }
                }
            };
        }
    }
}
