/*
 * Vehicle choices for one supplier, read from JSON. SupplierName is the key. Every other field
 * name is parsed as an integer era and maps to an array of vehicle settings ids.
 * GetVehicleSettingsId picks a random id for a given era.
 */
using System;
using System.Collections.Generic;
using Settings;
using Settings.Validation.Attributes;
using ExtensionMethods;

namespace SuppliesManagement
{
    [ConfigPath("ResourceSupplyVehicles")]
    public class ResourceSupplyVehiclesSettings : ISettings
    {
        public string keyName
        {
            get
            {
                return "SupplierName";
            }
        }
        public void LoadFromJson(Dictionary<string, object> dict)
        {
            // A missing name falls back to a fixed placeholder string instead of throwing.
            this.m_supplierName = SettingsHelper.GetString(dict, this.keyName, "No supplier name");
            this.m_supplyVehicles = new Dictionary<int, string[]>();
            foreach (string key in dict.Keys)
            {
                // Case-insensitive, so any casing of SupplierName is skipped. Every other key goes
                // through Convert.ToInt32, which throws for non-numeric keys. Add throws if two
                // keys convert to the same era, such as "1" and "01".
                if (!key.Equals(this.keyName, StringComparison.OrdinalIgnoreCase))
                {
                    this.m_supplyVehicles.Add(Convert.ToInt32(key), SettingsHelper.GetStringArray(dict, key));
                }
            }
        }
        public Dictionary<string, object> SaveToJson()
        {
            return null;
        }
        public string GetVehicleSettingsId(int era)
        {
            string[] array;
            // Returns null when the era has no entry or an empty array, so callers must handle
            // null.
            if (!this.m_supplyVehicles.TryGetValue(era, out array) || array.Length == 0)
            {
                return null;
            }
            return array.Random<string>();
        }

        private string m_supplierName;

        [Reference(typeof(StaffSettings), "AirfieldStaff")]
        private Dictionary<int, string[]> m_supplyVehicles;
    }
}
