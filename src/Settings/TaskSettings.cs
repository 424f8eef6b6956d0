/*
 * Loads one task definition from a JSON dictionary, including localized short and long
 * descriptions and its task groups as lists of strings. Loading leaves isSubTask at its default,
 * and saving is not supported.
 */
using System;
using System.Collections.Generic;

namespace Settings
{
    public class TaskSettings : ISettings
    {
        public string type;
        public string name;

        [LocalizationManager.LocalizedString(null)]
        public string description;

        [LocalizationManager.LocalizedString(null)]
        public string longDescription;

        public string iconName;
        public string info;
        public string tag;
        public Int32 count;
        public List<List<string>> taskGroups;
        public bool isSubTask = false;
        public string tutorialLink;

        #region Constructors
        public TaskSettings()
        {
        }

        /// <summary>
        /// Sets only the count; the other fields keep their defaults until LoadFromJson runs.
        /// </summary>
        public TaskSettings(Int32 count)
        {
            this.count = count;
        }
        #endregion

        public string keyName
        {
            get { return "Name"; }
        }

        public void LoadFromJson(Dictionary<string, object> dict)
        {
            var loc = DrateLix.Utilities.DependencyResolver.Get<LocalizationManager>(true);
            this.name = dict[keyName] as string;
            this.type = dict["Type"] as string;
            // Type must be present as a string, because a null value cannot be trimmed.
            this.type = type.Trim();
            this.info = dict["Info"] as string;
            this.tutorialLink = SettingsHelper.GetString(dict, "TutorialLink", string.Empty);
            this.tag = SettingsHelper.GetString(dict, "Tag", string.Empty);
            this.description = loc.GetLocalizedString(this.GetType(), "description", name, dict["Description"] as string);
            this.longDescription = loc.GetLocalizedString(this.GetType(), "longDescription", name, dict["LongDescription"] as string);
            // A null Icon still gives the bare "Textures/" prefix, because concatenating null adds
            // nothing.
            this.iconName = "Textures/" + (dict["Icon"] == null ? null : dict["Icon"].ToString());
            // Convert.ToInt32 accepts numbers or numeric strings, and a null Count gives 0.
            this.count = Convert.ToInt32(dict["Count"]);
            // TaskGroups must be a list of lists. Each inner item is turned into text with
            // ToString, so numbers become their string form.
            var groupsRaw = dict["TaskGroups"] as List<object>;
            taskGroups = new List<List<string>>(groupsRaw.Count);
            for (int i = 0; i < groupsRaw.Count; i++)
            {
                var groupItemRaw = groupsRaw[i] as List<object>;
                List<string> groupItem = new List<string>(groupItemRaw.Count);
                for (int j = 0; j < groupItemRaw.Count; j++)
                {
                    var task = groupItemRaw[j].ToString();
                    groupItem.Add(task);
                }
                taskGroups.Add(groupItem);
            }
        }
        public Dictionary<string, object> SaveToJson() { return null; }
    }
}
