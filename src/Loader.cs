/*
 * Boots the game scene. Awake reads command-line switches and initialises the config. It then
 * either starts a scripted test run, prints usage and quits, or starts or loads a game as
 * GameSceneLoadingData.mode asks. Start hands control to the GameController and runs an autosave
 * coroutine that schedules itself again after each save and restarts when the autosave interval
 * setting changes. While enabled, the component watches Unity's log and pauses the editor or quits
 * the player on an exception. SendCrash, SaveGame and CreateDefaultConfig are named by
 * InspectorButton attributes, and LoadingBar copies a progress value into an Image fill.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Config;
using Countly;
using DrateLix;
using DrateLix.Utilities;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Event = Countly.Event;
using Random = UnityEngine.Random;

public class Loader : MonoBehaviour
{
    private GameController m_gameController;

    [SerializeField, InspectorButton("SendCrash")]
    private bool m_sendCrash;
    [SerializeField, InspectorButton("SaveGame")]
    private bool m_saveGame;
    [SerializeField, InspectorButton("CreateDefaultConfig")]
    private bool m_createDefaultConfig;
    [SerializeField]
    private TextAsset m_defaultConfig;

    private IEnumerator m_autoSaveCoroutine;


    /// <summary>
    /// Returns the argument after the first exact match of name. If the flag is absent, or is the
    /// last argument, it returns an empty string. For example, -testLogFile given as the final
    /// argument counts as not given. The value is taken as-is, so a following flag would become the
    /// value.
    /// </summary>
    private static string GetArg(string name)
    {
        var args = System.Environment.GetCommandLineArgs();
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == name && args.Length > i + 1)
            {
                return args[i + 1];
            }
        }

        return string.Empty;
    }

    void Awake ()
    {
        string testScriptTag = GetArg("-testScript");
		string testLogFileTag = GetArg("-testLogFile");
		string failsTag = GetArg("-failsFile");
		string relativeConfigPathTag = GetArg("-relativeConfigPath");
		// Config folder precedence: SettingsProvider.ConfigFolder when set away from the default
		// (the config command), then -relativeConfigPath, then the default folder.
		if (SettingsProvider.ConfigFolder != SettingsProvider.DefaultConfigFolder)
		{
			relativeConfigPathTag = SettingsProvider.ConfigFolder;
		}
		else if (string.IsNullOrEmpty(relativeConfigPathTag))
		{
			relativeConfigPathTag = SettingsProvider.DefaultConfigFolder;
		}

		SaveDataSystem.CustomAppPath = GetArg("-customAppPath");
		GameController.CrashServerUrl = GetArg("-crashServerUrl");

        Debug.Log("Configs will come from " + relativeConfigPathTag);

        Console.WriteLine( "Running..." );
        // Only the three test switches are counted. -relativeConfigPath, -customAppPath and
        // -crashServerUrl never change which mode runs.
        IEnumerable<string> setValues = new[] { testScriptTag, testLogFileTag, failsTag }.Where(element => !string.IsNullOrEmpty(element));

        string saveData = null;

        var cfg = DependencyResolver.Get<Config.Config>();

        cfg.InitWithConfig(saveData, m_defaultConfig);

        int nonEmptyCount = setValues.Count();

        // Exactly three non-empty test switches select test mode. One or two count as a usage
        // error: the expected form is printed and the app quits before any GameController is
        // resolved.
        if (nonEmptyCount == 3)
        {
            Console.WriteLine( "Test script mode" );
            m_gameController = DependencyResolver.Get<GameController>();
            m_gameController.Awake(relativeConfigPathTag);
            m_gameController.NewGame(new GameSetup() { mode = "Debug" }, false);

            m_gameController.StartTest( testScriptTag, testLogFileTag, failsTag ); 
            
            Console.WriteLine( "test started..." );
        }
        else if(nonEmptyCount > 0)
        {
            Console.WriteLine("Usage -testScript <path/to/script> -testLogFile <path/log/file> -failsFile <path/to/fail>");
            Application.Quit();
            return;
        }
        else
        {
			// Only the normal path records the Countly "Application Start" event; test runs and
			// usage errors send nothing.
			Event appStartEvent = new Event();
			appStartEvent.Key = "Application Start";
			appStartEvent.Count = 1;
			CountlyManager.Instance.RecordEvent(appStartEvent);

			m_gameController = DependencyResolver.Get<GameController>();
            m_gameController.Awake(relativeConfigPathTag);
            switch (GameSceneLoadingData.mode)
            {
                case GameSceneLoadingData.LoadingMode.Unknown: //normal loading or resuming quicksave
                    var quickSave = SaveDataSystem.QuickLoad();
                    if (quickSave == null)//pretending that initSave is a quicksave
                    {
                        quickSave = SaveDataSystem.LoadFromPath(Application.dataPath + "/InitSave."+ SaveDataSystem.Extension, false);
                        if (quickSave == null)
                        {
                            // There is neither a quicksave nor an InitSave file under
                            // Application.dataPath, so a fresh Normal game starts.
                            m_gameController.NewGame(new GameSetup() { mode = "Normal" },false);
                        }
                        else
                        {
                            m_gameController.LoadGame(quickSave);
                            // Writing the loaded InitSave out under the quicksave name means the
                            // next normal start finds a quicksave and skips this fallback.
                            SaveDataSystem.SaveAtPath(quickSave,SaveDataSystem.GetFullPathByName(SaveDataSystem.QuickSaveName));
                        }
                    }
                    else
                    {
                        m_gameController.LoadGame(quickSave);
                    }

                    break;
                case GameSceneLoadingData.LoadingMode.LoadGame:
                    m_gameController.LoadGame(SaveDataSystem.LoadFromPath(GameSceneLoadingData.fileName, true));
                    break;
                case GameSceneLoadingData.LoadingMode.LoadQuickSave:
                    // Unlike the Unknown case, nothing is tried if QuickLoad returns null; the
                    // result goes straight to LoadGame.
                    m_gameController.LoadGame(SaveDataSystem.QuickLoad());
                    break;
                case GameSceneLoadingData.LoadingMode.NewGame:
                    if (GameSceneLoadingData.setup == null)
                    {
                        m_gameController.NewGame("Normal");
                    }
                    else
                    {
                        m_gameController.NewGame(GameSceneLoadingData.setup, false);
                    }

                    break;
            }
        }
    }

    void Start ()
    {
        m_gameController.Start();
        
        // The event is reached through its type, so this handler stays registered until OnDestroy
        // removes it; without that removal it would keep calling into a destroyed Loader.
        AutoSaveIntervalsSettings.UpdateEvent += RescheduleAutoSaveInterval;

        PerformAutoSaveCoroutine();
    }

    /// <summary>
    /// Keeps a single autosave timer. Any running coroutine is stopped before a new one starts, so
    /// an interval change or a finished save restarts the full wait from zero.
    /// </summary>
    private void PerformAutoSaveCoroutine()
    {
        if (m_autoSaveCoroutine != null)
        {
            StopCoroutine(m_autoSaveCoroutine);
        }

        m_autoSaveCoroutine = ScheduleAutoSaveInterval();

        StartCoroutine(m_autoSaveCoroutine);
    }

    /// <summary>
    /// newInterval is ignored; the restarted coroutine reads
    /// AutoSaveIntervalsSettings.currentInterval itself.
    /// </summary>
    private void RescheduleAutoSaveInterval(int newInterval)
    {
        PerformAutoSaveCoroutine();
    }

    private IEnumerator ScheduleAutoSaveInterval()
    {
        // The interval is multiplied by 60 for WaitForSeconds, so it is in minutes: an interval of
        // 5 gives a 300-second wait.
        yield return new WaitForSeconds(AutoSaveIntervalsSettings.currentInterval * 60);

        m_gameController.AutoSave();

        PerformAutoSaveCoroutine();
    }

    private void OnDestroy()
    {
        AutoSaveIntervalsSettings.UpdateEvent -= RescheduleAutoSaveInterval;
    }

    void OnEnable()
    {
        Application.logMessageReceived += HandleLogEntry;
    }

    void OnDisable()
    {
        Application.logMessageReceived -= HandleLogEntry;
    }

    void OnApplicationQuit () 
    {
        // The null-conditional is needed because the usage-error path returns from Awake before
        // m_gameController is assigned.
        m_gameController?.OnApplicationQuit();
    }

    private void SendCrash()
    {
        StartCoroutine( m_gameController.SendCrashReport( "TEST", "TEST DESCRIPTION", Guid.NewGuid() ) );
    }

    private void SaveGame()
    {
        SaveData saveData = new SaveData(SaveDataSystem.QuickSaveName,DateTime.Now);

        DependencyResolver.Get<GameController>().SaveGame(saveData);
    }

    private void CreateDefaultConfig ()
    {
        string configName = "DefaultConfig";

        var path = Application.dataPath + "/Resources/" + configName + ".txt";

        var cfg = DependencyResolver.Get<Config.Config>();
        cfg.CreateConfig(path);
    }

    /// <summary>
    /// Reacts only to LogType.Exception. It logs the message with the app version and stack trace,
    /// then pauses the editor or quits a player build. The Debug.Log call inside comes back here as
    /// LogType.Log, so it does not recurse.
    /// </summary>
    private static void HandleLogEntry( string _message, string _stackTrace, LogType _logType )
    {
        if ( _logType == LogType.Exception )
        {
            Debug.Log( "exception, crash, error. game version " + Application.version + "; message = " + _message + "; stack trace = " + _stackTrace );
            if ( Application.isEditor )
            {
                Debug.Break();
            }
            else
            {
                Application.Quit();
            }
        }
    }
}

/// <summary>
/// Stores a progress value and copies each new one into the wrapped Image's fillAmount, so the bar
/// follows every set.
/// </summary>
public class LoadingBar
{
    public float progress
    {
        get { return m_progress; }
        set
        {
            m_progress = value;
            m_loadingBar.fillAmount = progress;
        }
    }

    private float m_progress;
    private Image m_loadingBar;

    public LoadingBar(Image loadingBar)
    {
        m_loadingBar = loadingBar;
    }
}
