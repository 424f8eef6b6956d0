/*
 * One delivery status read from JSON and keyed by DeliveryStatus. It holds the name of the status
 * that follows, a display title and a per-unit rate. Loading is one-way: SaveToJson returns null.
 */
using System.Collections.Generic;
using Settings;
using UnityEngine;

namespace SuppliesManagement
{
    public class ResourceStatusSettings : ISettings
    {
        public virtual string keyName
        {
            get
            {
                return "DeliveryStatus";
            }
        }
        public virtual string keyValue
        {
            get
            {
                return this.m_keyValue;
            }
        }
        public string deliveryStatus { get; private set; }
        public string nextDeliveryStatus { get; private set; }
        public string deliveryStatusTitle { get; private set; }
        public float perUnitRate { get; private set; }

        public void LoadFromJson(Dictionary<string, object> dict)
        {
            this.m_keyValue = dict[this.keyName].ToString();
            this.deliveryStatus = dict[this.keyName].ToString();
            // NextDeliveryStatus and DeliveryStatusTitle are required and the indexer throws when
            // either is missing. PerUnitRate defaults to 0.
            this.nextDeliveryStatus = dict["NextDeliveryStatus"].ToString();
            this.deliveryStatusTitle = dict["DeliveryStatusTitle"].ToString();
		    this.perUnitRate = SettingsHelper.GetFloat(dict, "PerUnitRate", 0f);
        }

        public Dictionary<string, object> SaveToJson()
        {
            return null;
        }

        protected string m_keyValue;
    }
}
