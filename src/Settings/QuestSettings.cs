/*
 * Loads one quest definition from a JSON dictionary: its mode, flags, next quest, localized sender
 * and text, up to 20 task names, up to 3 rewards, and the locked items, which take the quest's
 * game mode. ParseStringList gathers numbered keys such as TaskName1 into compact lists. Saving is
 * not supported, since SaveToJson returns null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Settings
{
    public class QuestSettings : ISettings
    {
        const int maxTasks = 20;

        public List<string> tasksNames { get; private set; }

        public List<string> rewards { get; private set; }

        public string nextQuest { get; private set; }

        public bool autoStart { get; private set; }

        public string mode { get; private set; }

        public string name { get; private set; }


        [LocalizationManager.LocalizedString(@"{$OBJECT.NAME}_Quest_{$FIELD.NAME}")]
        public string from { get; private set; }

        [LocalizationManager.LocalizedString(@"{$OBJECT.NAME}_Quest_{$FIELD.NAME}", "Description")]
        public string text { get; private set; }

        public string cameraMovement { get; private set; }

        public bool showRewards { get; private set; }

        public List<LockedFeaturesSettings> lockedItems { get; private set; }

        public string keyName
        {
            get { return "Name"; }
        }

        public void LoadFromJson(Dictionary<string, object> dict)
        {
            // From and Description go to the localization manager together with this type, the
            // field name, the quest name and the raw JSON text.
            var loc = DrateLix.Utilities.DependencyResolver.Get<LocalizationManager>(true);
            nextQuest = dict["NextQuest"] as string;
            // Convert.ToBoolean accepts a bool or a "true"/"false" string, and gives false for
            // null.
            autoStart = Convert.ToBoolean(dict["IsActiveByDefault"]);
            mode = dict["GameMode"] as string;
            name = dict[keyName] as string;
            from = loc.GetLocalizedString(this.GetType(), "from", name, dict["From"] as string);
            showRewards = Convert.ToBoolean(dict["ShowRewards"]);
            text = loc.GetLocalizedString(this.GetType(), "text", name, dict["Description"] as string);
            cameraMovement = dict["CameraMovement"] as string;
            tasksNames = ParseStringList(dict, "TaskName", maxTasks);
            rewards = ParseStringList(dict, "RewardName", 3);

            var lockedItemsRaw = dict["UnlockedItems"] as List<object>;
            lockedItems = LockedFeaturesSettings.CreateList(lockedItemsRaw, this.mode);
        }

        public Dictionary<string, object> SaveToJson() { return null; }

        private List<string> ParseStringList(Dictionary<string, object> dict, string prefix, int max)
        {
            // Each slot index is the number after the prefix minus one, so "TaskName3" fills slot
            // 2. That number must lie between 1 and max, or the array index fails. Keys whose
            // suffix is not a number are ignored.
            string[] resArray = new string[max];

            foreach (string key in dict.Keys)
            {
                if (key.StartsWith(prefix))
                {
                    string num = key.Replace(prefix, "");
                    int index = -1;
                    if (Int32.TryParse(num, out index))
                    {
                        resArray[index - 1] = dict[key] as string;
                    }
                }
            }

            var res = new List<string>();
            // Empty slots are dropped and order is kept, so TaskName1 and TaskName4 give a
            // two-item list.
            for (int i = 0; i < max; i++)
            {
                if (!String.IsNullOrEmpty(resArray[i]))
                    res.Add(resArray[i]);
            }

            return res;
        }
    }
}
