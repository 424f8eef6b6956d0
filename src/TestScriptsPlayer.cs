/*
 * Plays a text test script through the console interpreter and writes log and failure files before
 * quitting the application. StartTest(script, log, result) loads the lines and starts
 * RunTestScript, which sends each line to ConsoleInterpreter and waits frame by frame until it
 * reports ready. Wait, SaveTest and LoadTest return a Waiter tied to m_waitingInProgress, which
 * clears when a TimeEvent fires on the game clock. While the script runs, every log message is
 * recorded, any error marks the test named by start_test as failed, and an exception quits. Setup
 * must supply the managers before any command that uses them runs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using DrateLix.Commands;
using DrateLix.Console;
using DrateLix.Utilities;
using DrateLix;
using DrateLix.Time;

public class TestScriptsPlayer : MonoBehaviour, IConsoleCommandProvider
{
	List<string> m_scriptLines = new List<string>();
	ConsoleInterpreter m_consoleInterpreter;
	StatisticsManager m_statisticManager;
	TimeManager m_timeManager;

	/// <summary>
	/// Shared by Wait, SaveTest and LoadTest. It is cleared by WaitEventEnd or at the end of
	/// TestFiles.
	/// </summary>
	bool m_waitingInProgress = false;
	/// <summary>
	/// Holds TestFiles on the current save until that save's duration event fires.
	/// </summary>
	bool m_loadingFilesCheck = false;
	string m_testName;
	float m_timeLimit;
	/// <summary>
	/// The default DateTime.MinValue has already passed, so start_test must come before any line
	/// that keeps the interpreter busy.
	/// </summary>
	DateTime m_deadline;

	List<string> m_failedTests;
	StringBuilder m_logBuilder;
	string m_logsFile;
	string m_failedFile;

	public void Setup(ConsoleInterpreter interpreter, StatisticsManager statisticManager, TimeManager timeManager)
	{
		m_consoleInterpreter = interpreter;
		m_statisticManager = statisticManager;
		m_timeManager = timeManager;
	}

	public void AddConsoleCommands(ConsoleInterpreter interpreter, CommandManager commandManager)
	{
		interpreter.AddGroup("Tests");
		// The duration uses TimeSpan.Parse format, so "01:30" means 1 hour 30 minutes.
		interpreter.AddCommand("wait", (string duration, float speed) => Wait(duration, speed), "wait [dd.]hh:mm <speed multiplier>");
		interpreter.AddCommand("waituntil", (string time, string speedString) => {
			SpeedType speedType;
			// A speed name that doesn't match logs the valid SpeedType names with their scales,
			// skipping the default value, and returns a null Waiter.
			if (Enum.TryParse(speedString, out speedType)) {
				return WaitUntil(time, m_timeManager.GetScaleForSpeed(speedType));
			} else {
				Debug.LogWarning($"no such speed {speedString} available options are:");
				foreach (object enumVal in Enum.GetValues(typeof(SpeedType))) {
					if ((SpeedType)enumVal != default(SpeedType)) {
						Debug.LogWarning(string.Format("{0,-12} {1}", enumVal, m_timeManager.GetScaleForSpeed((SpeedType)enumVal)));
					}
				}
				return null;
			}
		}, "wait [dd.]hh:mm <speed multiplier id>");
		interpreter.AddCommand("waituntilf", (string time, float speed) => WaitUntil(time, speed), "wait [dd.]hh:mm <speed multiplier>");
		// The limit is in real-time minutes, not game time.
		interpreter.AddCommand("start_test", (string testName, float limit_duration) => StartTest(testName, limit_duration), "start execute test args: name, limit duration");
		// Example: save_test A 60 25 2 saves at 0, 25 and 50 game minutes at scale 2.
		interpreter.AddCommand("save_test", (string folderName, float duration, float saveInterval, float speed) => SaveTest(folderName, duration, saveInterval, speed), "save_test A X Y Z : save game in A folder during X minutes each Y minutes during with Z speed");
		interpreter.AddCommand("load_test", (string folderName, float duration, float saveInterval, float speed) => LoadTest(folderName, duration, saveInterval, speed), "load_test A X Y Z : load all saves from A folder and try to play the game with Z speed");
		interpreter.AddCommand("metric_equals", (string metricName, int value) => TestMetric(metricName, value, CompareType.Equals), "check metric \"metric_equals\" <metric.Name> <refValue>");
		interpreter.AddCommand("metric_less", (string metricName, int value) => TestMetric(metricName, value, CompareType.Less), "check metric \"metric_less\" <metric.Name> <refValue>");
		interpreter.AddCommand("metric_more", (string metricName, int value) => TestMetric(metricName, value, CompareType.More), "check metric \"metric_more\" <metric.Name> <refValue>");
		interpreter.AddCommand("end_test", () => EndTest(), "end of test");
	}

	/// <summary>
	/// Reads the whole script before the coroutine starts and replaces any earlier script. Both
	/// output paths must be set before RunTestScript runs.
	/// </summary>
	public void StartTest(string testScript, string logFileName, string resultFileName)
	{
		string line;
		int line_count = 0;
		StreamReader file = new StreamReader(testScript);
		m_scriptLines = new List<string>();
		if (file != null) {
			while ((line = file.ReadLine()) != null) {
				m_scriptLines.Add(line);
				line_count++;
			}
			file.Close();

		} else {
			Debug.LogError("couldn't open test script file");
			Application.Quit();
		}

		// RunTestScript deletes both paths first, so a run with no failures leaves no result file.
		m_logsFile = logFileName;
		m_failedFile = resultFileName;
		StartCoroutine(RunTestScript());
	}

	IEnumerator RunTestScript()
	{
		m_failedTests = new List<string>();
		m_logBuilder = new StringBuilder();
		RemoveFileIfExists(m_logsFile);
		RemoveFileIfExists(m_failedFile);
		// Subscribed before the first line runs, so start_test's own log line is captured.
		Application.logMessageReceived += InterceptDebugLog;
		for (int i = 0; i < m_scriptLines.Count; i++) {
			bool endTesting = false;
			string line = m_scriptLines[i];
			m_consoleInterpreter.InterpreteText(line);
			// At least one frame passes after each line before readiness is checked.
			yield return new WaitForEndOfFrame();
			while (!m_consoleInterpreter.IsReadyForNext()) {
				yield return new WaitForEndOfFrame();
				// The deadline is checked against wall-clock time. endTesting carries the break
				// out of the outer loop.
				if (DateTime.Now > m_deadline) {
					// This error passes through InterceptDebugLog, so a timed-out test is also
					// recorded as failed.
					Debug.LogError("Test has reached the time limit " + m_testName + ": " + m_timeLimit);
					endTesting = true;
					break;
				}
			}
			if (endTesting) {
				break;
			}
		}
		// Each failed test name appears once, one per line.
		if (m_failedTests.Count > 0) {
			StringBuilder sb = new StringBuilder();
			foreach (string fail in m_failedTests) {
				sb.AppendLine(fail);
			}
			CreateAndWriteAFile(m_failedFile, sb.ToString());
		}
		Debug.Log("Fail file path " + m_failedFile + ". Count fails " + m_failedTests.Count);
		CreateAndWriteAFile(m_logsFile, m_logBuilder.ToString());
		m_failedTests = null;
		Application.logMessageReceived -= InterceptDebugLog;
		Application.Quit();
	}

	private void RemoveFileIfExists(string filePath)
	{
		FileInfo file = new FileInfo(filePath);
		if (file.Exists) {
			file.Delete();
		}
	}

	private void CreateAndWriteAFile(string fileName, string logs)
	{
		FileInfo file = new FileInfo(fileName);
		// A missing directory is created. Otherwise any old file is deleted before CreateText, and
		// the using declaration closes the writer when the method returns.
		if (!file.Directory.Exists) {
			file.Directory.Create();
		} else {
			if (file.Exists) {
				file.Delete();
			}
		}
		using StreamWriter stream = file.CreateText();
		stream.Write(logs);
	}

	private void InterceptDebugLog(string condition, string stackTrace, LogType type)
	{
		// Messages of every type are recorded, not only errors.
		m_logBuilder.AppendLine(condition);
		if (type == LogType.Error) {
			// After end_test the name is the empty string, so errors logged between tests are
			// recorded under that.
			if (m_failedTests.FindIndex((x) => x == m_testName) == -1) {
				m_failedTests.Add(m_testName);
			}
		} else if (type == LogType.Exception) {
			Application.Quit();
		}
	}

	void StartTest(string testName, float max_duration)
	{
		m_testName = testName;
		m_timeLimit = max_duration;
		// A limit of 30 started at 10:00 gives a deadline of 10:30 wall-clock time.
		m_deadline = DateTime.Now.AddMinutes(max_duration);
		Debug.Log("===== Test started: " + m_testName);
	}

	void EndTest()
	{
		Debug.Log("===== Test finished" + m_testName);
		// MaxValue stops the time-limit check between tests.
		m_deadline = DateTime.MaxValue;
		m_testName = string.Empty;
	}

	Waiter Wait(string duration, float speed)
	{
		return Wait(TimeSpan.Parse(duration), speed);
	}

	Waiter WaitUntil(string time, float speed)
	{
		TimeSpan eventTime = TimeSpan.Parse(time);
		// A target already past rolls over to the next day. At 22:00 game time, "06:00" gives -16
		// h, which becomes 8 h.
		TimeSpan deltaTime = m_timeManager.today + eventTime - m_timeManager.now;
		if (deltaTime < TimeSpan.Zero) {
			deltaTime = deltaTime.Add(TimeSpan.FromDays(1));
		}
		return Wait(deltaTime, speed);
	}

	Waiter Wait(TimeSpan duration, float speedMultiplyer)
	{
		m_waitingInProgress = true;
		// The event is scheduled in game minutes, so "01:30" schedules it 90 minutes ahead.
		m_timeManager.AddEvent((float)duration.TotalMinutes, (x) => {  WaitEventEnd(x); });
		m_timeManager.SetSpeedX(SpeedType.Normal, false);
		m_timeManager.SetScale(speedMultiplyer);

		return new Waiter(() => !m_waitingInProgress);
	}

	void WaitEventEnd(TimeEvent timeEvent)
	{
		// Pauses the game clock and releases the Waiter.
		m_timeManager.SetSpeedX(SpeedType.Pause, false);
		m_waitingInProgress = false;
	}

	enum CompareType
	{
		Less,
		Equals,
		More,
	}

	void TestMetric(string metricName, int value, CompareType type)
	{
		bool result = false;
		int metricValue = m_statisticManager.GetMetric(metricName);
		switch (type) {
			case CompareType.Equals: result = metricValue == value; break;
			case CompareType.Less: result = metricValue < value; break;
			case CompareType.More: result = metricValue > value; break;
		}
		if (result) {
			Debug.Log("Test passed " + m_testName + ": "  + metricName + " " + metricValue + " is  " + type + " than " + value);
		} else {
			// The LogError here marks the current test as failed through InterceptDebugLog.
			Debug.LogError("Test failed " + m_testName + ": " + metricName + " " + metricValue + " is not " + type + " than " + value);
		}

	}

	Waiter SaveTest(string folderName, float duration, float saveInterval, float speed)
	{
		m_waitingInProgress = true;
		m_timeManager.SetSpeedX(SpeedType.Normal, false);
		m_timeManager.SetScale(speed);
		// With duration 60 and interval 25, the count is ceil(2.4) = 3 saves.
		int countFiles = Mathf.CeilToInt(duration / saveInterval);
		for (int i = 0; i < countFiles; i++) {
			// fileName is declared inside the loop, so each event's lambda saves to its own period
			// file.
			string fileName = GetIntervalFilePath(folderName, i);
			m_timeManager.AddEvent(saveInterval * i, (time) => SaveIntervalFile(fileName));
		}
		// Ends one game minute after the last interval boundary: 25 × 3 + 1 = 76 in the example.
		m_timeManager.AddEvent(saveInterval * countFiles + 1, (x) => {WaitEventEnd(x);} );

		return new Waiter(() => !m_waitingInProgress);
	}

	private void SaveIntervalFile(string fileName)
	{
		SaveData saveData = new SaveData(fileName, DateTime.Now);
		DependencyResolver.Get<GameController>().SaveGame(saveData, fileName);
	}

	Waiter LoadTest(string folderName, float duration, float saveInterval, float speed)
	{
		m_waitingInProgress = true;
		int countFiles = Mathf.CeilToInt(duration / saveInterval);
		List<IntervalFileInfo> intervalSaves = new List<IntervalFileInfo>();
		for (int i = 0; i < countFiles; i++) {
			IntervalFileInfo info = new IntervalFileInfo() {
				info = new FileInfo(GetIntervalFilePath(folderName, i)),
				duration = duration - i * saveInterval
			};
			intervalSaves.Add(info);
		}
		StartCoroutine(TestFiles(intervalSaves, speed));
		return new Waiter(() => !m_waitingInProgress);
	}

	string GetIntervalFilePath(string folderName, int index)
	{
		// Index i gives a file named period{i}.dratelix under the named folder in the saves
		// directory.
		return SaveDataSystem.GetSavesFolderPath() + "/" + folderName + "/period" + index + ".dratelix";
	}

	class IntervalFileInfo
	{
		public FileInfo info;
		public float duration;
	}

	IEnumerator TestFiles(List<IntervalFileInfo> files, float speed)
	{
		yield return null;	//wait for update observers create
		GameController controlller = DependencyResolver.Get<GameController>();
		for (int i = 0; i < files.Count; i++) {
			// Saves are loaded in index order. Five frames pass before the clock restarts at the
			// requested scale.
			SaveData data = SaveDataSystem.LoadFromPath(files[i].info.FullName, true);
			controlller.LoadGame(data, true);
			Debug.Log(" ----==== TESTING:" + files[i].info.Name + " duration " + files[i].duration + " ====---- ");
			yield return new WaitForEndOfFrame();//wait saving
			yield return new WaitForEndOfFrame();
			yield return new WaitForEndOfFrame();
			yield return new WaitForEndOfFrame();
			yield return new WaitForEndOfFrame();
			m_timeManager.SetSpeedX(SpeedType.Normal, false);
			m_timeManager.SetScale(speed);
			// The clock plays for the remaining duration. The event then clears
			// m_loadingFilesCheck so the loop moves to the next save.
			m_timeManager.AddEvent((float)files[i].duration, (x) => { SwithToNextIntervalFile(); } );
			m_loadingFilesCheck = true;
			while (m_loadingFilesCheck) {
				yield return new WaitForEndOfFrame();
			}
			yield return null;
		}
		// After the last save, the clock is paused and the Waiter returned by LoadTest is
		// released.
		m_timeManager.SetSpeedX(SpeedType.Pause, false);
		m_waitingInProgress = false;
	}

	void SwithToNextIntervalFile()
	{
		m_loadingFilesCheck = false;
	}
}
