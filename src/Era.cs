/*
 * Holds era definitions loaded from JSON and a manager that tracks which era the game is in. The
 * manager sets each era's end year from the next era's start year. It moves the current index
 * forward by one era on a year change and raises eraChangedEvent with the new index. The index is
 * not written to save data and is worked out again from the current year on new and loaded games.
 * A console command can force an era through the command manager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Settings;
using DrateLix.Commands;
using DrateLix.Console;
using DrateLix.Time;
using DrateLix.Utilities;
using UnityEngine;

public class Era
{
    public class Settings : ISettings
    {
        public string name;
        [LocalizationManager.LocalizedString(null)]
        public string description;
        public int startYear;
        public int endYear;
        public int number;
        public string keyName => "Name";

        public void LoadFromJson(Dictionary<string, object> dict)
        {
            //Load era settings from a json dictionary.  For now it does 
            //not include things like starting money or explorators
            var localizationManager = DependencyResolver.Get<LocalizationManager>();
            // The name also serves as this setting's key, since keyName returns the same "Name"
            // field.
            name = dict.GetString(keyName, "Wrong era name");
            // The description is looked up by settings type, field and era name, and the JSON text
            // is used as the fallback.
            description = localizationManager.GetLocalizedString(GetType(), "description", name,
                dict.GetString("Description", "Wrong era description"));
            startYear = dict.GetInt("StartYear", 2272);
            number = dict.GetInt("Id", 12);
        }

        public Dictionary<string, object> SaveToJson()
        {
            return null;
        }
    }

    public class Manager : IConsoleCommandProvider, ISaveData, ITimeObserver
    {
        private List<Era.Settings> m_eraSettings;
        public int currentEra => m_current;
        private int m_current = 0;
        public event Action<int> eraChangedEvent;

        public int totalErasCount => m_eraSettings.Count;

        public Manager(List<Era.Settings> eraSettings)
        {
            m_eraSettings = eraSettings;
            UpdateSettings(m_eraSettings);
        }

        /// <summary>
        /// Expects a non-empty list sorted by start year. Example: eras starting 1950 and 1970 get
        /// end years 1970 and 1980, because the last era is given ten years.
        /// </summary>
        public static void UpdateSettings(List<Era.Settings> settings)
        {
            for (int i = 1; i < settings.Count; i++)
            {
                settings[i - 1].endYear = settings[i].startYear;
            }
            var lastSettings = settings[settings.Count - 1];
            lastSettings.endYear = lastSettings.startYear + 10;
        }

        public void DayChanged()
        {
        }

        public void YearChanged(int oldYear, int newYear)
        {
            // Only the next era is checked, so a year change that passes several start years moves
            // the index forward one era per call.
            var next = m_current < m_eraSettings.Count - 1 ? m_eraSettings[m_current + 1] : null;
            if (next != null && next.startYear <= newYear)
            {
                ++m_current;
                eraChangedEvent?.Invoke(m_current);
            }
        }

        /// <summary>
        /// Returns the index of the last era whose start year is at or before the year, which
        /// assumes sorted order, or -1 if the year comes before every era. Example: starts 1950 and
        /// 1970 with year 1965 give 0.
        /// </summary>
        public int GetEraFromYear(int year)
        {
            int current = -1;
            for (int i = 0; i < m_eraSettings.Count; i++)
            {
                if (m_eraSettings[i].startYear <= year)
                {
                    current = i;
                }
            }
            return current;
        }

        public Era.Settings GetEra(int eraNumber)
        {
            return m_eraSettings[eraNumber];
        }

        public void NewGame(GameSetup gameSetup)
        {
            m_current = GetEraFromYear(TimeManager.CurrentYear);
        }

        public void NewGameLoaded(GameSetup gameSetup)
        {
            // Fired after a new game has loaded so that listeners receive the starting era.
            eraChangedEvent?.Invoke(m_current);
        }

        public void SaveGame(SaveData saveData)
        {
        }

        public void PrepareToLoadGame()
        {
        }

        public void LoadGame(SaveData saveData)
        {
        }

        public void Loaded(SaveData saveData)
        {
            // The era index is not saved, so it is derived from the loaded current year.
            m_current = GetEraFromYear(TimeManager.CurrentYear);
        }

        public void AddConsoleCommands(ConsoleInterpreter interpreter, DrateLix.Commands.CommandManager commandManager)
        {
            interpreter.AddGroup("Eras manager");
            interpreter.AddCommand<int>("set_era", (era) =>
            {
                commandManager.ExecuteCommand(new Era.Manager.SetEraCommand(era));
            }, "set_era <Era:int>");

            interpreter.AddCommand("show_era", () =>
            {
                Debug.Log("current era " + m_current + " : " + m_eraSettings[m_current].name);
            }, "show current era number and a name");
        }

        [Serializable]
        public class SetEraCommand : ICommand
        {
            private readonly int m_eraNumber;

            public SetEraCommand(int era)
            {
                m_eraNumber = era;
            }

            public bool CanBeDone(IBlackBoard commandBoard, out CommandBlocker reason)
            {
                // This command is never blocked.
                reason = CommandBlocker.NoBlockers;
                return true;
            }

            public void Execute(IBlackBoard commandBoard)
            {
                var eraManager = DependencyResolver.Get<Era.Manager>();
                // The nested command writes the manager's private index directly and then notifies
                // listeners with the requested number.
                eraManager.m_current = m_eraNumber;
                eraManager.eraChangedEvent?.Invoke(m_eraNumber);
            }

            public void UpdateData(IBlackBoard commandBoard)
            {
            }
        }
    }
}
