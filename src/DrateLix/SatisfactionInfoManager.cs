/*
 * Reads passenger satisfaction presets from the settings provider and answers lookups by preset
 * name for need types, need quality, money profit, service time and rating. Each getter returns a
 * default when the name is not a known preset: an empty list for the need types and 0 for the
 * numbers.
 */
using System.Collections.Generic;
using Settings;

namespace DrateLix
{
    using Game;

    public sealed class SatisfactionInfoManager
    {
        static Dictionary<string, SatisfactionPointSettings> m_satisfactionTypes = new Dictionary<string, SatisfactionPointSettings>();

        static SatisfactionInfoManager()
        {
            // A static constructor runs once before any member is first used, so every lookup sees
            // the loaded config.
            m_satisfactionTypes = SettingsProvider.Get<Dictionary<string, SatisfactionPointSettings>>(SettingsProvider.SatisfactionPointConfig);
        }

        public static List<PassengerNeed.Type> SatisfactionTypes(string presetName)
        {
            List<PassengerNeed.Type> result = new List<PassengerNeed.Type>();

            // An unknown preset name yields a new empty list.
            if (m_satisfactionTypes.ContainsKey(presetName))
            {
                result = m_satisfactionTypes[presetName].satisfactionTypes;
            }

            return result;
        }

        public static float GetSatisfactionQuality(string presetName, PassengerNeed.Type type)
        {
            float result = 0f;

            if (m_satisfactionTypes.ContainsKey(presetName))
            {
                result = m_satisfactionTypes[presetName].needSatisfactionQuality[type];
            }

            return result;
        }

        public static float GetProfit(string presetName)
        {
            float result = 0f;

            if (m_satisfactionTypes.ContainsKey(presetName))
            {
                result = m_satisfactionTypes[presetName].moneyProfit;
            }

            return result;
        }

        public static float GetServiceTime(string presetName)
        {
            float result = 0f;

            if (m_satisfactionTypes.ContainsKey(presetName))
            {
                result = m_satisfactionTypes[presetName].serviceTime;
            }

            return result;
        }

        public static float GetRating(string presetName)
        {
            float result = 0f;

            if (m_satisfactionTypes.ContainsKey(presetName))
            {
                result = m_satisfactionTypes[presetName].ratingProfit;
            }

            return result;
        }
    }
}
