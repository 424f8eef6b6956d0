/*
 * Base for rewards, plus the manager that builds them from settings. Reward.Settings is filled
 * from a JSON dictionary. Manager loads a name-to-settings map from the settings provider. To
 * create a reward, it resolves the settings' type name against this assembly, instantiates that
 * type and hands it the settings before Apply runs. ApplyRewardList applies rewards by name and
 * skips names that don't resolve. The console commands list, apply and create rewards through the
 * same paths.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DrateLix.Commands;
using DrateLix.Console;
using DrateLix.Utilities;
using UnityEngine;

public abstract class Reward : IReward
{
    /// <summary>
    /// Data for one reward. Properties are set only by LoadFromJson or the constructors.
    /// </summary>
    public class Settings : global::Settings.ISettings
    {
        public string name { get; private set; }
        public string type { get; private set; }
        public string info { get; private set; }
        public string icon { get; private set; }
        public int amount { get; private set; }
        public bool isHidden { get; private set; }
        [LocalizationManager.LocalizedString]
        public string description { get; private set; }

        /// <summary>
        /// The JSON key that LoadFromJson reads the reward's name from.
        /// </summary>
        public string keyName { get { return "Name"; } }

        public void LoadFromJson(Dictionary<string, object> dict)
        {
            LocalizationManager localizationManager = DrateLix.Utilities.DependencyResolver.Get<LocalizationManager>(true);

            // Dictionary indexing throws KeyNotFoundException if Name, Type, Info, Icon,
            // Description or Amount is missing. Only IsHidden is optional and defaults to false.
            name = dict[keyName] as string;
            type = dict["Type"] as string;
            info = dict["Info"] as string;
            // A null Icon value yields just "Textures/", since string concatenation treats null as
            // empty.
            icon = "Textures/" + dict["Icon"]?.ToString();
            description = localizationManager.GetLocalizedString(GetType(), "description", name, dict["Description"] as string);
            // Convert.ToInt32 gives 0 for a null Amount and throws on non-numeric text.
            amount = Convert.ToInt32(dict["Amount"]);
            isHidden = global::Settings.SettingsHelper.GetBool(dict, "IsHidden", false);
        }

        public Dictionary<string, object> SaveToJson()
        {
            return null;
        }

        public Settings()
        {
            name = string.Empty;
            icon = string.Empty;
            // New settings default to hidden. LoadFromJson overwrites this from IsHidden, where a
            // missing key means false.
            isHidden = true;
            description = string.Empty;
        }

        /// <summary>
        /// Used for console-built rewards: name and description stay empty, and no localization
        /// happens.
        /// </summary>
        public Settings(string type, string info, int amount) : this()
        {
            this.type = type;
            this.info = info;
            this.amount = amount;
        }
    }

    /// <summary>
    /// Null until ApplySettings runs. The text and iconName properties dereference it.
    /// </summary>
    public Settings m_settings;

    public abstract bool Apply();

    public string  text
    { 
        get
        {
            return m_settings.description;
        }
    }

    public string iconName
    {
        get
        {
            return m_settings.icon;
        }
    }

    /// <summary>
    /// The manager calls this right after instantiating a reward, so subclasses can override it to
    /// read their settings.
    /// </summary>
    public virtual void ApplySettings(Settings settings)
    {
        m_settings = settings;
    }

    public class Manager : IConsoleCommandProvider
    {
        public Manager(string rewardSettings)
        {
            m_rewardSettings = DrateLix.SettingsProvider.Get<Dictionary<string, Settings>>(rewardSettings);
        }

        public Reward GetReward(string name)
        {
            // Each call builds a new reward instance around the shared settings object.
            if (m_rewardSettings.TryGetValue(name, out Settings reward))
            {
                return CreateReward(reward);
            }
            Debug.LogError("no reward with the name " + name);
            return null;
        }

        public Reward CreateReward(Settings settings)
        {
            Reward reward = null;
            try
            {
                // The type name must resolve in this assembly. If it doesn't, GetType returns null
                // and CreateInstance throws. If the type exists but is not a Reward, the cast
                // yields null and ApplySettings throws. Both errors are caught and logged, so the
                // method returns null.
                reward = Activator.CreateInstance(m_assembly.GetType(settings.type)) as Reward;
                reward.ApplySettings(settings);
            }
            catch (Exception e)
            {
                Debug.LogError("Exception when creating a reward with a type" + e.Message);
            }
            return reward;
        }

        public void ApplyRewardList(string[] rewardList)
        {
            foreach (var name in rewardList)
            {
                Reward reward = GetReward(name);
                // Unknown or failed rewards come back null and are skipped. Apply's success flag
                // is discarded.
                reward?.Apply();
            }
        }

        public void AddConsoleCommands(ConsoleInterpreter interpreter, CommandManager commandManager)
        {
            // list_rewards and apply_reward use the resolved manager instance, while create_reward
            // calls CreateReward on this instance.
            var rewardManager = DrateLix.Utilities.DependencyResolver.Get<Manager>(true);
            interpreter.AddGroup("Rewards");
            interpreter.AddCommand("list_rewards", () =>
            {
                foreach (string i in rewardManager.m_rewardSettings.Keys)
                {
                    Debug.Log(i);
                }
            }, "list all rewards");

            interpreter.AddCommand<string>("apply_reward",
                rewardId =>
                {
                    var reward = rewardManager.GetReward(rewardId);
                    reward?.Apply();
                }, "apply_reward reward_name", interpreter.ListCompletion(() => rewardManager.m_rewardSettings.Keys.ToList()));

            interpreter.AddCommand<string, string>("create_reward",
                (type, info) =>
                {
                    Settings settings = new Settings(type, info, 0);
                    CreateReward(settings).Apply();
                }, "create and execture a reward of cetain type");
        }

        /// <summary>
        /// The assembly that reward type names are looked up in.
        /// </summary>
        System.Reflection.Assembly m_assembly = typeof(Manager).Assembly;
        Dictionary<string, Settings> m_rewardSettings;
    }
}
