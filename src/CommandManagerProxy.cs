/*
 * Wraps a CommandManager so that each play session is recorded as a named scenario, and registers
 * the scenario console commands. A session starts with StartNewSession or StartSessionWithData,
 * which build a record name from a timestamp and call BeginRecord. The dump, save and finish
 * methods then share m_currentRecordName and m_shouldPerformSaveOperations. FinishSession ends the
 * recordings and saves only when a name is set and saving is enabled, and then blanks the name.
 * AddConsoleCommands adds the "Scenarios" group, with commands to record, play at a chosen speed,
 * list, save, and load a scenario's random data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DrateLix;
using DrateLix.Commands;
using DrateLix.Console;
using DrateLix.Time;
using DrateLix.Utilities;

public class CommandManagerProxy : IConsoleCommandProvider
{
    private CommandManager m_commandManager;
    /// <summary>
    /// Null until a session starts and string.Empty after FinishSession or a no-log start; the save
    /// paths check it with IsNullOrEmpty.
    /// </summary>
    private string m_currentRecordName = null;
    private bool m_shouldPerformSaveOperations;

    public CommandManagerProxy(CommandManager cm)
    {
        m_commandManager = cm;
    }

    public void StartNewSession(bool shouldPerformSaveOperations, object randomizerData)
    {
        m_shouldPerformSaveOperations = shouldPerformSaveOperations;
        // For example, a timestamp of 12345 gives the record name "12345_scenario_for_a_new_game".
        m_currentRecordName = GameController.GetTimeStamp().ToString() + "_scenario_for_a_new_game";
        m_commandManager.BeginRecord(m_currentRecordName, randomizerData);
    }

    public void DumpSessionWithPrefix(string prefix)
    {
        // Writes a copy of the current recording into the logs folder under a new timestamp
        // followed by the prefix; it does nothing when no session is active or saving is off.
        if (!string.IsNullOrEmpty(m_currentRecordName) && m_shouldPerformSaveOperations)
            m_commandManager.SaveRecordingByName(m_currentRecordName, GameController.GetTimeStamp().ToString() + prefix, SaveDataSystem.GetLogsFolderPath());
    }

    public (string name, byte[] content, string contentType) DumpSession()
    {
        // Item1 of the dump becomes the byte content and Item2 the content type.
        var recording = m_commandManager.DumpRecordingByName(m_currentRecordName);
        var extension = Path.GetExtension(m_currentRecordName);
        if (extension != "json")
            extension = "json";

        // The extension always ends up as "json", so a record "12345_scenario_for_a_new_game" is
        // returned as "12345_scenario_for_a_new_game.json".
        return (m_currentRecordName + "." + extension, recording.Item1, recording.Item2);
    }

    public string DumpCurrentCommand()
    {
        return m_commandManager.DumpFailedCommand();
    }

    public void FinishSession()
    {
        if (!string.IsNullOrEmpty(m_currentRecordName) && m_shouldPerformSaveOperations)
        {
            // The name is blanked only after saving, so later DumpSessionWithPrefix and
            // FinishSession calls do nothing until a new session begins.
            m_commandManager.EndRecordingsAndSave();
            m_currentRecordName = string.Empty;
        }
    }

    public void StartSessionWithData(SaveData saveData)
    {
        // Keeps the current save flag and always records.
        StartSessionWithData(saveData, false, m_shouldPerformSaveOperations);
    }

    public void StartSessionWithData(SaveData saveData, bool noLog, bool shouldPerformSaveOperations)
    {
        m_shouldPerformSaveOperations = shouldPerformSaveOperations;
        // The save flag is updated even here; a blank name turns the dump and finish methods into
        // no-ops.
        if (noLog)
        {
            m_currentRecordName = string.Empty;
            return;
        }
        var name = GameController.GetTimeStamp().ToString() + "_scenario_for_" + saveData.name;
        // If the timestamp and save name produce the running session's name, the method returns
        // without starting a second recording.
        if (name == m_currentRecordName)
            return;
        m_currentRecordName = name;
        m_commandManager.BeginRecord(m_currentRecordName);
        if (m_shouldPerformSaveOperations)
        {
            // The save file the session started from is copied into the logs folder under the
            // recording's name with the save extension; FileInfo.CopyTo without overwrite throws
            // if that file already exists.
            var destFileName = SaveDataSystem.GetLogsFolderPath() + m_currentRecordName + "." + SaveDataSystem.Extension;
            var fileInfo = new FileInfo(saveData.initialFileName);
            if (fileInfo.Exists)
                fileInfo.CopyTo(destFileName);
        }
    }

    public void AddConsoleCommands(ConsoleInterpreter interpreter, CommandManager commandManager)
    {
        interpreter.AddGroup("Scenarios");
        // The console argument is passed straight to BeginRecord and does not change
        // m_currentRecordName.
        interpreter.AddCommand<string>("srec", scenario => m_commandManager.BeginRecord(scenario), "start recording scenario");
        interpreter.AddCommand<string>("splay", new WaitingExecutor1<string>(scenario =>
        {
            // If PlayScenario returns false, status becomes true at once and the waiter ends
            // immediately; otherwise the waiter holds until the completion callback sets status to
            // true.
            bool status = false;
            status = !m_commandManager.PlayScenario(scenario, () => status = true, SpeedType.Normal);
            return new Waiter(() => status);
        }), "play scenario", completionHandler: interpreter.ListCompletion(() => m_commandManager.GetScenariosNames()));

        interpreter.AddCommand<string, string>("splay", new WaitingExecutor2<string, string>((scenario, speedString) =>
        {
            bool status = false;
            // Enum.TryParse is case-sensitive here and also accepts numeric strings; an unparsed
            // speed returns a waiter that is already done, without playing anything.
            if (Enum.TryParse<SpeedType>(speedString, out var speed))
            {
                status = !m_commandManager.PlayScenario(scenario, () => status = true, speed);
                return new Waiter(() => status);
            }
            return new Waiter(() => true);
        }), "splay <scenario name> <play speed multiplier> play scenario with specified speed", completionHandlers: new CompletionHandler[] { interpreter.ListCompletion(() => m_commandManager.GetScenariosNames()), null });

        interpreter.AddCommand<string>("splaynew", scenarioName =>
         {
             // An unknown scenario returns silently; if the scenario carries a game setup, a new
             // game is started from it before playback begins.
             var scenario = m_commandManager.LoadScenario(scenarioName);
             if (scenario == null)
                 return;
             var gameSetup = scenario.GetGameSetup();
             if (gameSetup != null)
                 DependencyResolver.Get<GameController>(true).NewGame(gameSetup as GameSetup, false);
             m_commandManager.PlayScenario(scenario, SpeedType.Normal);
         }, "splay <scenario name> <play speed multiplier> play scenario with specified speed", completionHandler: interpreter.ListCompletion(() => m_commandManager.GetScenariosNames()));

        interpreter.AddCommand<string>("sfinish", scenario => m_commandManager.EndRecordAndSave(scenario, null), "end scenario recording", interpreter.ListCompletion(() => m_commandManager.GetRecorderScenariosNames()));
        interpreter.AddCommand("slist", () => { m_commandManager.GetScenariosNames().ForEach(new System.Action<string>(name => UnityEngine.Debug.Log(name))); }, "list all scenarios");
        // Saves the current session's recording under the given name; the argument does not select
        // which recording is saved.
        interpreter.AddCommand<string>("ssave", scenario => m_commandManager.SaveRecordingByName(m_currentRecordName, scenario, null), "save default scenario with by a name");
        interpreter.AddCommand("slistr", () => { m_commandManager.GetRecorderScenariosNames().ForEach(new System.Action<string>(name => UnityEngine.Debug.Log(name))); }, "list all recording scenarios");
        interpreter.AddCommand<string>("slpr", scenarioName =>
        {
            var scenario = m_commandManager.LoadScenario(scenarioName);
            if (scenario == null)
            {
                UnityEngine.Debug.Log($"Scenario with name '{scenarioName}' not found'");
                return;
            }
            // Scenarios without random data still assign null to predefinedRandom, which replaces
            // any earlier value, and the setup message is logged either way.
            var predefinedRandom = scenario.GetRandomizerData();
            if (predefinedRandom == null)
                UnityEngine.Debug.Log($"Scenario doesn't contain random data.");
            DrateLix.Core.Random.predefinedRandom = predefinedRandom;
            UnityEngine.Debug.Log("Setup predefined random from scenario.");

        }, "slpr <scenario name>", completionHandler: interpreter.ListCompletion(() => m_commandManager.GetScenariosNames()));
    }
}
