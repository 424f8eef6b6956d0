/*
 * One contract offer read from a JSON dictionary and keyed by its ContractId. It holds the
 * resource, supplier, contract type, amount range and step, discount, workflow cost and
 * cancellation fee. Loading is one-way: SaveToJson returns null.
 */
using System;
using System.Collections.Generic;
using Settings;
using Settings.Validation.Attributes;

namespace SuppliesManagement
{
    public class ResourceContractSettings : ISettings
    {
        /// <summary>
        /// The JSON field name used as the key; keyValue returns that field's value.
        /// </summary>
        public virtual string keyName
        {
            get
            {
                return "ContractId";
            }
        }
        public virtual string keyValue
        {
            get
            {
                return this.m_keyValue;
            }
        }
        public string contractId { get; private set; }
        public ResourceType resourceType { get; private set; }

        /// <summary>
        /// Links supplierName to ResourceSupplyVehiclesSettings, whose key field is SupplierName.
        /// </summary>
        [Reference(typeof(ResourceSupplyVehiclesSettings), null)]
        public string supplierName { get; private set; }
        public ContractType type { get; private set; }
        public string statusOnArriving { get; private set; }
        public int amountMin { get; private set; }
        public int amountMax { get; private set; }
        public int step { get; private set; }
        public float supplierDiscount { get; private set; }
        public int workflowCost { get; private set; }
        public int cancellationFee { get; private set; }

        public void LoadFromJson(Dictionary<string, object> dict)
        {
            // The key value is stored twice, as keyValue and as contractId.
            this.m_keyValue = dict[this.keyName].ToString();
            this.contractId = dict[this.keyName].ToString();
            ResourceType resourceType;
            // The TryParse result is ignored: unrecognised text leaves the enum's default value.
            // The indexer throws if a required key is missing.
            Enum.TryParse<ResourceType>(dict["ResourceType"].ToString(), out resourceType);
            this.resourceType = resourceType;
            this.supplierName = dict["SupplierName"].ToString();
            ContractType type;
            Enum.TryParse<ContractType>(dict["Type"].ToString(), out type);
            this.type = type;
            this.statusOnArriving = dict["StatusOnArriving"].ToString();
            // Optional fields default to 0, except step, which defaults to 1.
            // ContractNegotiationView divides step by amountMax minus amountMin to get the slider
            // step.
            this.amountMin = SettingsHelper.GetInt(dict, "AmountMin", 0);
            this.amountMax = SettingsHelper.GetInt(dict, "AmountMax", 0);
            this.step = SettingsHelper.GetInt(dict, "Step", 1);
            this.supplierDiscount = SettingsHelper.GetFloat(dict, "SupplierDiscount", 0f);
            this.workflowCost = SettingsHelper.GetInt(dict, "WorkflowCost", 0);
            this.cancellationFee = SettingsHelper.GetInt(dict, "CancellationFee", 0);
        }

        public Dictionary<string, object> SaveToJson()
        {
            return null;
        }

        protected string m_keyValue;
    }
}
