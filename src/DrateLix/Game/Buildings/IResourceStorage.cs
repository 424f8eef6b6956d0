using System.Collections.Generic;
using Settings;

namespace DrateLix.Game.Buildings
{
    public interface IResourceStorage
    {
        /// <summary>
        /// Dictionary of stored resource types and its amount.
        /// </summary>
        Dictionary<string, int> amountByGroup
        {
            // Settable, so the whole dictionary can be replaced, not only its entries changed.
            get;set;
        }

        /// <summary>
        /// The total capacity of the storage.
        /// </summary>
        int capacity { get; }
        bool unlimitedResources { get; }

        int GetAmount();

        string storageSettingsId { get; }
    }
}
