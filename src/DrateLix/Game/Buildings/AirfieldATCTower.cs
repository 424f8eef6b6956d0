/*
 * Defines an airfield building that players may always remove, with a saved entity that adds
 * nothing to the base entity.
 */
namespace DrateLix.Game.Buildings
{
    public class AirfieldATCTower : AirfieldBuilding
    {
        [System.Serializable]
        public new class AirfieldATCTowerEntity : AirfieldBuildingEntity
        {
            public AirfieldATCTowerEntity(string settingsId) : base(settingsId)
            {
            }
        }

        public override bool Removable()
        {
            return true;
        }
    }
}
