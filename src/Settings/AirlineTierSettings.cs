/*
 * Describes one tier of an airline's contracts, identified by airline name, era and number.
 * SettingsHelper loads the [Parse] fields, then LoadFromJson packs the seven time-slot weights
 * into dayWeights. CreateDefault builds a tier from flight-editor settings, with every weight set
 * to 1, and then calls Apply; GetFESettings copies the same values back out. Apply and
 * GetFESettings hand over the templates list by reference, so an edit made through one object
 * shows in the other. flightsPerContract is a struct, so it is copied.
 */
using System;
using System.Collections.Generic;
using DrateLix.Utilities;
using UnityEngine;

namespace Settings
{
    [Serializable]
    public class AirlineTierSettings : ISettings
    {
        public const int kDayWeightsCount = 7;

        [Parse]
        public string airlineName;

        [Parse]
        public int era;

        [Parse]
        public int number;

        [Parse]
        public string mode;
        [Parse]
        public string type;
        [Parse]
        public int workflow;

        [Parse]
        public int signBonus;

        [Parse]
        public List<string> tasksNames = new List<string>();

        [Parse]
        public float incomeBonus;

        public ScheduleType scheduleType;

        [Parse]
        public int targetIncome;

        public RangeInt flightsPerContract = new RangeInt(1, 0);

        /// <summary>
        /// Not marked [Parse]; LoadFromJson rebuilds it from the slot fields in the fixed order
        /// night, morning, day, evening, allDay, firstHalf, secondHalf, which gives indices 0 to 6.
        /// </summary>
        public int[] dayWeights;
        [NonSerialized] public HashSet<string> enabledSet;

		public List<TemplateState> templates = new List<TemplateState>();

        [Parse]
        public int morning;
        [Parse]
        public int day;
        [Parse]
        public int evening;
        [Parse]
        public int night;
        [Parse]
        public int allDay;
        [Parse]
        public int firstHalf;
        [Parse]
        public int secondHalf;

        public string keyName
        {
            get
            {
                return string.Empty;
            }
        }

        public static AirlineTierSettings CreateDefault(AirlineTierFlightEditorSettings fes)
        {
            var dayWeights = new int[kDayWeightsCount];

            for (int i = 0; i < kDayWeightsCount; ++i)
            {
                dayWeights[i] = 1;
            }

            var result = new AirlineTierSettings
            {
                mode = "Normal",
                airlineName = fes.airlineName,
                era = fes.era,
                number = fes.number,
                tasksNames = new List<string>(),
                dayWeights = dayWeights,
            };

            // applyIncome defaults to true, so the new tier also takes targetIncome from the
            // editor settings.
            result.Apply(fes);

            return result;
        }

        /// <summary>
        /// With applyIncome false, the current targetIncome is kept and only templates and
        /// flightsPerContract are replaced.
        /// </summary>
        public void Apply(AirlineTierFlightEditorSettings feSettings, bool applyIncome = true)
        {
            templates = feSettings.templates;
            flightsPerContract = feSettings.flightsPerContract;

            if (applyIncome)
            {
                targetIncome = feSettings.targetIncome;
            }
        }

        public AirlineTierFlightEditorSettings GetFESettings()
        {
            var result = new AirlineTierFlightEditorSettings();
            result.airlineName = airlineName;
            result.number = number;
            result.era = era;
            result.targetIncome = targetIncome;
            result.flightsPerContract = flightsPerContract;
            result.templates = templates;
            
            return result;
        }

        public void LoadFromJson(Dictionary<string, object> dict)
        {
            SettingsHelper.LoadFromJson(this, dict);

            // A new array is created on each load, so weights from an earlier load never carry
            // over.
            dayWeights = new int[kDayWeightsCount];
            int i = 0;
            dayWeights[i++] = night;
            dayWeights[i++] = morning;
            dayWeights[i++] = day;
            dayWeights[i++] = evening;
            dayWeights[i++] = allDay;
            dayWeights[i++] = firstHalf;
            dayWeights[i++] = secondHalf;
        }

        public Dictionary<string, object> SaveToJson()
        {
            return SettingsHelper.SaveToJson(this);
        }

		/// <summary>
		/// Returns the input unchanged when it is null or already at least newSize long. Otherwise
		/// it copies the input into a new array with kDayWeightsCount slots; for example, a
		/// 5-element array with newSize 7 becomes 7 elements, the last two 0.
		/// </summary>
		public static int[] IncreaseSizeIfNeeded(int[] dayWeights, int newSize)
		{
			if (dayWeights != null && dayWeights.Length < newSize)
			{
				int[] newArray = new int[kDayWeightsCount];
				
				for (int i = 0; i < dayWeights.Length; ++i)
				{
					newArray[i] = dayWeights[i];
				}

				return newArray;
			}

			return dayWeights;
		}

		/// <summary>
		/// Pairs a template name with a flag saying whether that template is in use for the tier.
		/// </summary>
		[Serializable]
		public class TemplateState
		{
			public string name;
			public bool enabled;
		}
	}
}
