/*
 * Defines an asset, created from an editor menu, that holds one service type, Catering by default.
 */
using UnityEngine;

namespace DrateLix.Game.Buildings
{
    [CreateAssetMenu(menuName = "Resources/Create Service Job Config")]
    public class ServiceJobConfig : ScriptableObject
    {
        public ServiceType serviceType = ServiceType.Catering;
    }
}
