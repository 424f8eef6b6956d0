/*
 * Reads one land piece's name, purchase price and maintenance cost, and wraps its title and
 * description in LocalizationManager.LocalizedString objects whose value the public properties
 * return. PurchasePrice, MaintenanceCost, Description and the name key are read through the
 * indexer, so a missing key throws KeyNotFoundException. Awake passes a LocalizationManager to
 * both wrappers that LoadFromJson created.
 */
using System;
using System.Collections.Generic;
using DrateLix.Utilities;

namespace Settings
{
	[System.Serializable]
	public class LandPieceSettingsCommon : ISettings
	{
		public string name { get; private set; }

		LocalizationManager.LocalizedString m_title;
		[LocalizationManager.LocalizedString]
		public string title { get { return m_title.value; } }

		public long price { get; private set; }
		public int maintenanceCost { get; private set; }

		LocalizationManager.LocalizedString m_description;
		[LocalizationManager.LocalizedString]
		public string description { get { return m_description.value; } }

		public string keyName { get { return "LandName"; } }

		public void Awake(LocalizationManager localizationManager)
		{
			m_title.Awake(localizationManager);
			m_description.Awake(localizationManager);
		}

		public void LoadFromJson(Dictionary<string, object> dict)
		{
			LocalizationManager localization = DependencyResolver.Get<LocalizationManager>();

			name = dict[keyName] as string;

			// The raw Title text falls back to "RandomName" when the key is absent, and it becomes
			// the wrapper's fallback text.
			var titleKey = SettingsHelper.GetString(dict, "Title", "RandomName");
			m_title = new LocalizationManager.LocalizedString(localization, GetType(), "title", name, titleKey);
			price = System.Convert.ToInt64(dict["PurchasePrice"]);
			maintenanceCost = System.Convert.ToInt32(dict["MaintenanceCost"]);
			m_description = new LocalizationManager.LocalizedString(localization, GetType(), "description", name, dict["Description"] as string);
		}

		public Dictionary<string, object> SaveToJson()
		{
			throw new NotImplementedException();
		}
	}
}
