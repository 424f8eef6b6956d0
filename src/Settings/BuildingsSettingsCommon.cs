/*
 * Reads the shared configuration of one building type: localized texts, five purchase prices,
 * selling price, upkeep, rating gain, prefab, unlocks, reward lists, year and an optional upgrade
 * id. Most keys are read through the dictionary indexer, so a missing key throws
 * KeyNotFoundException; only UnlockedItems and UpgradeId are optional, and the reward arrays and
 * Title go through SettingsHelper. Texts are resolved through the LocalizationManager taken from
 * DependencyResolver. Every property has a private setter, so within this class only LoadFromJson
 * fills them.
 */
using System;
using System.Collections.Generic;
using DrateLix.Utilities;

namespace Settings
{
    [Validation.Attributes.ConfigPath("BuildingsCommon")]
	public class BuildingsSettingsCommon : ISettings
	{
		/// <summary>
		/// Five price tiers, the same count LoadFromJson reads as PurchasePrice1 to PurchasePrice5.
		/// </summary>
		public static int MaxPricesCount = 5;

		public string name { get; private set; }

		[LocalizationManager.LocalizedString]
		[Validation.Attributes.NotEmpty]
		public string title { get; private set; }
		public string nonLocalizedTitle { get; private set; }

		public long[] prices { get; private set; }
		public long sellingPrice { get; private set; }
		public int maintenanceCost{ get; private set; }
		public float ratingIncrease { get; private set; }

		[LocalizationManager.LocalizedString]
		public string description { get; private set; }

		[LocalizationManager.LocalizedString]
		public string longDescription { get; private set; }
		[Validation.Attributes.Resource]
		public string prefab { get; private set; }

		public string keyName { get { return "BuildingName"; } }

		public List<LockedFeaturesSettings> unlockableItems { get; private set; }
		public string[] rewardsCreate { get; private set; }
		public string[] rewardsDestroy { get; private set; }

		public string year { get; private set; }
		public string upgradeId { get; private set; }

		public void LoadFromJson(Dictionary<string, object> dict)
		{
			LocalizationManager localization = DependencyResolver.Get<LocalizationManager>();
			
			name = dict[keyName] as string;

			title = localization.GetLocalizedString(this.GetType(), "title", name, SettingsHelper.GetString(dict, "Title", "RandomName"));
			// Keeps the raw Title text next to the localized one, with the same "RandomName"
			// fallback.
			nonLocalizedTitle = SettingsHelper.GetString(dict, "Title", "RandomName");
			
			prices = new long[5];

			for (int i = 0; i < 5; ++i)
			{
				// Keys are 1-based: i = 0 reads "PurchasePrice1". Convert.ToInt64 accepts the
				// boxed numeric types JSON parsers produce and turns null into 0.
				prices[i] = System.Convert.ToInt64(dict["PurchasePrice" + (i + 1)]);
			}

			sellingPrice = System.Convert.ToInt64(dict["SellingPrice"]);
			maintenanceCost = System.Convert.ToInt32(dict["MaintenanceCost"]);
			ratingIncrease = System.Convert.ToSingle(dict["Rating"]);

			description = localization.GetLocalizedString(this.GetType(), "description", name, dict["Description"] as string);

			longDescription = localization.GetLocalizedString(this.GetType(), "longDescription", name, dict["LongDescription"] as string);

			prefab = dict["Prefab"] as string;

            // When UnlockedItems is absent, the list is empty instead of null, so callers can
            // iterate without a check.
            if (dict.TryGetValue("UnlockedItems", out object items))
            {
                unlockableItems = LockedFeaturesSettings.CreateList(items as List<object>, "All");
            }
            else
            {
                unlockableItems = new List<LockedFeaturesSettings>();
            }

            rewardsCreate = SettingsHelper.GetStringArray(dict, "RewardsCreate");
            rewardsDestroy = SettingsHelper.GetStringArray(dict, "RewardsDestroy");

            year = dict["Year"] as string;

            // When UpgradeId is absent, upgradeId keeps its previous value, which is null on a new
            // object.
            if (dict.TryGetValue("UpgradeId", out object upgradeId))
            {
                this.upgradeId = upgradeId as string;
            }
        }

		public Dictionary<string, object> SaveToJson()
		{
			return null;
		}
	}
}
