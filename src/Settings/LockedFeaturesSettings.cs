/*
 * Holds a locked feature tied to game modes. It is built either from a JSON dictionary by
 * LoadFromJson or from a "category.name" string by Create and CreateList. Saving is not supported,
 * since SaveToJson returns null.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Settings
{
    public class LockedFeaturesSettings : ISettings
    {
        public string[] modes { get; private set; }
        public string category { get; private set; }
        public string name { get; private set; }

        public string keyName
        {
            get { return ""; }
        }

        #region Constructors
        public LockedFeaturesSettings()
            : base()
        { }

        public LockedFeaturesSettings(string mode, string category, string name)
        {
            this.modes = new string[] { mode };
            this.category = category;
            this.name = name;
        }
        #endregion


        public void LoadFromJson(Dictionary<string, object> dict)
        {
            modes = SettingsHelper.GetStringArray(dict, "GameMode");
            // A missing key throws from the dictionary indexer, and a non-string value becomes
            // null through the as cast.
            category = dict["Category"] as string;
            name = dict["Name"] as string;
        }

        public Dictionary<string, object> SaveToJson() { return null; }

        public static LockedFeaturesSettings Create(string lockedNameRaw, string mode)
        {
            lockedNameRaw = lockedNameRaw.Trim();
            // Splits at the last dot, unlike LockedFeature.Create, so "Build.Road.Big" gives
            // category "Build.Road" and name "Big".
            int index = lockedNameRaw.LastIndexOf('.');
            if (index < 0)
            {
                Debug.LogError("wrong format for the locked feature " + lockedNameRaw);
                return null;
            }
            string name = lockedNameRaw.Substring(index + 1);
            string category = lockedNameRaw.Substring(0, index);

            return new LockedFeaturesSettings(mode, category, name);
        }

        public string rawName
        {
            get
            {
                return this.category + "." + this.name;
            }
        }

        public static List<LockedFeaturesSettings> CreateList(List<object> lockedItemsRaw, string mode)
        {
            var list = new List<LockedFeaturesSettings>();
            // Each element is cast to string, so a non-string element throws. Null or empty
            // entries are skipped, but an entry with no dot adds the null that Create returns.
            foreach (string currRaw in lockedItemsRaw)
            {
                if (!string.IsNullOrEmpty(currRaw))
                {
                    list.Add(Create(currRaw, mode));
                }
            }
            return list;
        }
    }
}
