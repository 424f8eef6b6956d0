/*
 * Checks and runs game commands against a shared blackboard, records them into any number of named
 * scenarios, and saves, lists, loads and replays those scenarios as JSON or BinaryFormatter files.
 * ExecuteCommand appends each executed command, with the current game time and the blackboard, to
 * every scenario that is recording. Playback goes through the injected IScenarioPlayer, which
 * calls back for each command so that played commands are cloned and re-recorded into the active
 * recordings. The player's finish event fires the callback given to the last PlayScenario(string)
 * call. The command being executed is kept until Execute returns, so DumpFailedCommand can
 * serialize it after an exception.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using Newtonsoft.Json;
using DrateLix.Time;
using DrateLix.Utilities;

namespace DrateLix.Commands
{
    public class CommandManager
    {
        /// <summary>
        /// Active recordings. BeginRecord keeps their names unique, and the name is the key for
        /// every later lookup, end, save or dump.
        /// </summary>
        List<Scenario> m_recordingScenarios = new List<Scenario>();

        /// <summary>
        /// Selects BinaryFormatter output in SaveScenario and DumpScenario; otherwise scenarios are
        /// written as indented JSON with a .json extension.
        /// </summary>
        private bool m_binary;
        JsonSerializerSettings m_serializerSettings;
        public JsonSerializerSettings serializerSettings => m_serializerSettings;

        /// <summary>
        /// Scratch board shared by all checks and executions; it is cleared and put into recording
        /// mode before each one, so nothing carries over between commands.
        /// </summary>
        readonly BlackBoard m_blackBoard;
        TimeManager m_timeManager;
        string m_scenariosFolderPath = null;

        IScenarioPlayer m_scenarioPlayer;

        /// <summary>
        /// Only one finish callback is held; a later PlayScenario(string) call replaces it, even if
        /// that call then fails to load.
        /// </summary>
        Action m_currentFinishCallback;
        
        private SimpleUnityLogger m_logger;

        /// <summary>
        /// Non-null only while ExecuteCommand is inside command.Execute; if Execute throws, it
        /// stays set and DumpFailedCommand falls back to it.
        /// </summary>
        ICommand m_currentCommand = null;
        ICommand m_failedCommand = null;
        public ICommand failedCommand
        {
            get => m_failedCommand;
            set => m_failedCommand = value;
        }

        private CommandManager()
        {
            // TypeNameHandling.Auto writes type names where the runtime type differs from the
            // declared one, which lets commands stored as ICommand come back as their concrete
            // classes; the binder resolves those names on load.
            m_serializerSettings = new JsonSerializerSettings
            {
                ContractResolver = new FieldsOnlyContractResolver(),
                Formatting = Formatting.Indented,
                TypeNameHandling = TypeNameHandling.Auto,
                SerializationBinder = new GameTypesBinder()
            };

            m_blackBoard = new BlackBoard();
        }

        /// <summary>
        /// The folder path is joined to file names by plain concatenation, so it must end with a
        /// directory separator: "Scenarios/" plus "demo" gives "Scenarios/demo", while "Scenarios"
        /// would give "Scenariosdemo".
        /// </summary>
        public CommandManager(IScenarioPlayer player, TimeManager timeManager, string scenarioFolderPath, SimpleUnityLogger logger) : this()
        {
            m_logger = logger;
            m_timeManager = timeManager;

            m_scenariosFolderPath = scenarioFolderPath;

            if (m_scenarioPlayer != null)
            {
                m_scenarioPlayer.ScenarioFinishedEvent -= ScenarioFinished;
            }
            m_scenarioPlayer = player;
            m_scenarioPlayer.ScenarioFinishedEvent += ScenarioFinished;            
        }

        /// <summary>
        /// Only asks the command whether it can run and records nothing. The board is reset first
        /// so CanBeDone sees no data from an earlier command.
        /// </summary>
        public bool CheckCommand(ICommand command, out CommandBlocker blocker)
        {
            m_blackBoard.Clear();
            m_blackBoard.SetMode(BlackBoard.Mode.Recording);
            return command.CanBeDone(m_blackBoard, out blocker);
        }

        public void ExecuteCommand(ICommand command)
        {
            // Cleared again so anything CanBeDone wrote during a CheckCommand is not recorded with
            // this execution.
            m_blackBoard.Clear();
            m_blackBoard.SetMode(BlackBoard.Mode.Recording);
            m_currentCommand = command;
            command.Execute(m_blackBoard);
            m_currentCommand = null;
            // Every active recording receives the same command instance and board, stamped with
            // the time after Execute has run.
            foreach (Scenario scenario in m_recordingScenarios)
            {
                scenario.AddCommand(command, m_timeManager.now, m_blackBoard);
            }

            m_logger.Log(command.ToString());
        }

        public List<string> GetScenariosNames()
        {
            return ListScenarios();
        }

        public List<string> GetRecorderScenariosNames()
        {
            var ret = new List<string>();
            foreach (Scenario scenario in m_recordingScenarios)
            {
                ret.Add(scenario.name);
            }
            return ret;
        }

        public bool BeginRecord(string name)
        {
            // Returns false if a recording with this name already exists; that recording keeps
            // running untouched.
            return BeginRecord(name, out _).Item2;
        }

        public bool BeginRecord(string name, object randomizerData)
        {
            (Scenario scenario, bool result) = BeginRecord(name, out _);
            // Runs even when the name was already recording, so the existing scenario's setup is
            // replaced while false is returned.
            scenario.SetGameSetup(randomizerData);

            return result;
        }

        private (Scenario, bool) BeginRecord(string name, out string reason)
        {
            bool ret = true;
            Scenario recordingSceanrio = m_recordingScenarios.Find(sc => sc.name == name);

            if (recordingSceanrio == null)
            {
                recordingSceanrio = new Scenario(name);
                m_recordingScenarios.Add(recordingSceanrio);
                reason = string.Empty;
                recordingSceanrio.BeginRecord(m_timeManager.now);
            }
            else
            {
                reason = "Already in progress";
                ret = false;
            }

            return (recordingSceanrio, ret);
        }

        /// <summary>
        /// Empty recordings are dropped without writing a file, and the list is cleared afterwards
        /// either way.
        /// </summary>
        public void EndRecordingsAndSave()
        {
            foreach (Scenario scenario in m_recordingScenarios)
            {
                if (!scenario.isEmpty)
                {
                    SaveScenario(scenario, m_scenariosFolderPath, scenario.name);
                }
            }

            m_recordingScenarios.Clear();
        }

        /// <summary>
        /// Returns true only when a recording with this name existed and had commands to save. An
        /// empty one is still removed, but no file is written.
        /// </summary>
        public bool EndRecordAndSave(string name, string targetFolder=null)
        {
            bool ret = false;
            int index = m_recordingScenarios.FindIndex(sc => sc.name == name);
            if (index >= 0 && index < m_recordingScenarios.Count)
            {
                Scenario scenario = m_recordingScenarios[index];
                m_recordingScenarios.RemoveAt(index);
                if (!scenario.isEmpty)
                {
                    SaveScenario(scenario, targetFolder ?? m_scenariosFolderPath, scenario.name);
                }

                ret = !scenario.isEmpty;
            }
            else
            {
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Looks for a file without an extension first and treats it as binary, then falls back to
        /// the name plus ".json". For "demo" it tries "&lt;folder&gt;demo", then
        /// "&lt;folder&gt;demo.json".
        /// </summary>
        public bool PlayScenario(string name, Action finishCallback, SpeedType speed)
        {
            m_currentFinishCallback = finishCallback;
            string filePath = m_scenariosFolderPath + name;
            bool binary = true;
            if (!File.Exists(filePath))
            {
                filePath += ".json";
                binary = false;
                if (!File.Exists(filePath))
                {
                    Debug.LogError("Failed to load scenario with name:" + name);
                    return false;
                }
            }

            var scenario = LoadScenario(filePath, binary);
            if (scenario == null)
            {
                return false;
            }
            PlayScenario(scenario, speed);

            return true;
        }
        
        /// <summary>
        /// Each recording scenario's board goes to the player, and CloneUpdateBlackBoardAndRecord
        /// is the per-command hook, so replayed commands are also recorded into every active
        /// recording.
        /// </summary>
        public void PlayScenario(Scenario scenario, SpeedType speed = SpeedType.Normal)
        {
            List<IBlackBoard> recordingBlackBoards = new List<IBlackBoard>();
            for (int i = 0; i < m_recordingScenarios.Count; i++)
            {
                recordingBlackBoards.Add(m_recordingScenarios[i].blackBoard);
            }

            m_scenarioPlayer.PlayScenario(scenario, recordingBlackBoards, CloneUpdateBlackBoardAndRecord, speed);
        }

        /// <summary>
        /// Only the JSON form is tried here, unlike PlayScenario(string). Returns null if the file
        /// is missing or does not parse.
        /// </summary>
        public Scenario LoadScenario(string name)
        {
            string filePath = m_scenariosFolderPath + name + ".json";
            return LoadScenario(filePath, false);
        }

        /// <summary>
        /// A separate clone per recording keeps UpdateData's changes, such as remapped entity ids,
        /// out of the playing scenario and out of the other recordings.
        /// </summary>
        private void CloneUpdateBlackBoardAndRecord(ICommand command, IBlackBoard playingBlackBoard)
        {
            foreach (Scenario scenario in m_recordingScenarios)
            {
                var commandClone = CommandCopier<ICommand>.Clone(command);
                commandClone.UpdateData(playingBlackBoard);
                scenario.AddCommand(commandClone, m_timeManager.now);
            }
        }

        private void ScenarioFinished(object sender, EventArgs e)
        {
            m_currentFinishCallback?.Invoke();
        }

        public void SaveScenario(Scenario scenario)
        {
            SaveScenario(scenario, m_scenariosFolderPath, scenario.name);
        }

        private void SaveScenario(Scenario scenario, string folder, string name)
        {
            DirectoryInfo di = new DirectoryInfo(folder);
            if (!di.Exists)
            {
                di.Create();
            }

            // In binary mode the file has no extension; in JSON mode ".json" is appended. These
            // are the two names PlayScenario(string) probes.
            var filePath = folder + name;
            if (m_binary)
            {
                var fs = File.Create(filePath);
                BinaryFormatter bf = new BinaryFormatter();
                bf.Serialize(fs, scenario);
                fs.Close();
            }
            else
            {
                using (StreamWriter fs = new StreamWriter(filePath + ".json"))
                {
                    JsonSerializer scenSerializer = JsonSerializer.Create(m_serializerSettings);
                    scenSerializer.Serialize(fs, scenario);
                }
            }
        }

        /// <summary>
        /// Same serialization as SaveScenario but into memory, returning the bytes with a MIME type
        /// for the chosen format.
        /// </summary>
        private (byte[]Data, string ContentType) DumpScenario(Scenario scenario)
        {
            var memoryStream = new MemoryStream();
            string mimeType;
            if (m_binary)
            {
                BinaryFormatter bf = new BinaryFormatter();
                bf.Serialize(memoryStream, scenario);
                mimeType = "application/x-binary";
            }
            else
            {
                using (StreamWriter fs = new StreamWriter(memoryStream))
                {
                    JsonSerializer scenSerializer = JsonSerializer.Create(m_serializerSettings);
                    scenSerializer.Serialize(fs, scenario);
                }

                mimeType = "application/json";
            }

            // MemoryStream.ToArray still returns the data after the StreamWriter has closed the
            // stream.
            return (memoryStream.ToArray(), mimeType);
        }

        private List<string> ListScenarios()
        {
            List<string> ret = new List<string>();
            // Every file in the folder is fully loaded, silently, and only files that parse as a
            // Scenario are listed. Names lose their extension, so "demo.json" is listed as "demo",
            // the name PlayScenario(string) expects.
            foreach (string file in Directory.GetFiles(m_scenariosFolderPath))
            {
                if (File.Exists(file))
                {
                    var inf = new FileInfo(file);
                    // Any extension other than .json, including none, is read with
                    // BinaryFormatter.
                    bool binary = inf.Extension != ".json";
                    if (LoadScenario(file, binary, true) != null)
                    {
                        //remove extension
                        ret.Add(Path.GetFileNameWithoutExtension(file));
                    }
                } 
            }

            return ret;
        }

        /// <summary>
        /// Returns null when the file is missing or deserialization throws. The silent flag
        /// suppresses the warnings, though a successful binary load still logs.
        /// </summary>
        private Scenario LoadScenario(string filePath, bool binary, bool silent = false)
        {
            Scenario ret = null;
            bool bSuccess = false;
            if (File.Exists(filePath))
            {
                if (binary)
                {
                    var bf = new BinaryFormatter { Binder = new GameTypesBinder() };
                    FileStream fs = null;
                    try
                    {
                        fs = File.Open(filePath, FileMode.Open);
                        ret = (Scenario) bf.Deserialize(fs);
                        fs.Close();
                        Debug.Log("Scenario was loaded. Filename: " + filePath);
                        bSuccess = true;
                    }
                    catch (Exception e)
                    {
                        if (fs != null)
                        {
                            fs.Close();
                        }

                        if (!silent)
                        {
                            Debug.LogWarning("scenario:" + filePath + " Exception: " + e);
                        }
                    }
                }
                else
                {
                    try
                    {
                        using (StreamReader fs = new StreamReader(filePath))
                        {
                            JsonTextReader reader = new JsonTextReader(fs);
                            JsonSerializer scenSerializer = JsonSerializer.Create(m_serializerSettings);

                            ret = scenSerializer.Deserialize<Scenario>(reader);
                            bSuccess = true;
                        }
                    }
                    catch (Exception e)
                    {
                        if (!silent)
                        {
                            Debug.LogWarning("couldn't load:" + filePath + " Exception: " + e);
                        }
                    }
                }
            }

            // Also reached when the file does not exist, since bSuccess stays false.
            if (!silent && !bSuccess)
            {
                Debug.LogWarning("Could not load Scenario. Filename: " + filePath);
            }

            return ret;
        }

        /// <summary>
        /// The blocker is ignored; a command that cannot be done is simply skipped.
        /// </summary>
        public void CheckAndExecute(ICommand command)
        {
            if (CheckCommand(command, out CommandBlocker commandBlocker))
            {
                ExecuteCommand(command);
            }
        }
        
        public void SaveRecordingByName(string recordingScenarioName, string saveFileName, string folder = null)
        {
            // The recording is cloned so that renaming it for the file does not change the live
            // recording's name, which stays its lookup key. An unknown name gives null, and
            // nothing is saved.
            var recordingScenario = CommandCopier<Scenario>.Clone(m_recordingScenarios.Find(x => x.name == recordingScenarioName));
            if (recordingScenario != null)
            {
                recordingScenario.name = saveFileName;
                SaveScenario(recordingScenario, folder ?? m_scenariosFolderPath, saveFileName);
            }
        }

        public (byte[] Data, string ContentType) DumpRecordingByName(string recordingScenarioName)
        {
            var recordingScenario = m_recordingScenarios.Find(x => x.name == recordingScenarioName);
            // Dumps a copy, so the recording can keep receiving commands; an unknown name returns
            // (null, null).
            var tmpScenario = recordingScenario != null ? CommandCopier<Scenario>.Clone(recordingScenario) : null;
            if (tmpScenario != null)
            {
                return DumpScenario(tmpScenario);
            }

            return (null, null);
        }

        public string DumpFailedCommand()
        {
            // Returns null when there is neither an explicitly set failed command nor a command
            // interrupted inside ExecuteCommand.
            if (m_failedCommand == null && m_currentCommand == null)
                return null;

            var command = m_failedCommand ?? m_currentCommand;
            string result = string.Empty;
            using (var mem = new MemoryStream())
            {
                var writer = new StreamWriter(mem);
                var commandSelializer = JsonSerializer.Create(m_serializerSettings);
                commandSelializer.Serialize(writer, command);
                // Flushed before rewinding, otherwise buffered JSON would not yet be in the stream
                // and the reader could return an incomplete string.
                writer.Flush();
                mem.Position = 0;
                var reader = new StreamReader(mem);
                result = reader.ReadToEnd();
                writer.Dispose();
                reader.Dispose();
            }


            // Only the explicit failed command is cleared; m_currentCommand is left as it is.
            m_failedCommand = null;
            return result;
        }

        public static class CommandCopier<T> where T : class
        {
            /// <summary>
            /// Deep-copies by serializing into memory and deserializing with the formatter from
            /// TypeSerializationSurrogate. A null source gives null, and a runtime type not marked
            /// serializable throws ArgumentException.
            /// </summary>
            public static T Clone(T source)
            {
                if (ReferenceEquals(source, null))
                {
                    return default(T);
                }

                if (!source.GetType().IsSerializable)
                {
                    throw new ArgumentException("The type must be serializable.", nameof(source));
                }

                IFormatter formatter = TypeSerializationSurrogate.CreateFormatter();
                Stream stream = new MemoryStream();
                using (stream)
                {
                    formatter.Serialize(stream, source);
                    stream.Seek(0, SeekOrigin.Begin);
                    // The as cast yields null if the deserialized object is not a T.
                    return formatter.Deserialize(stream) as T;
                }
            }
        }
    }
}
