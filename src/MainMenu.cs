/*
 * Runs the main menu screen. Awake sets up screen, global and time settings and wires each button.
 * OnEnable enables the continue button when a last save exists and the current version can load
 * it, and sizes the side margins. Every way into a game (tutorial, new game, continue, load)
 * writes the static GameSceneLoadingData first: a mode plus either a setup or a save path. It then
 * shows the loading screen, whose callback loads "GameScene". Escape hides at most one open dialog
 * per press.
 */
using Classes.Core.Input.Binding;
using Classes.Core.LoadingScreen;
using System;
using System.Diagnostics;
using System.Globalization;
using UnityEngine;
using Settings;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using static GameSceneLoadingData;

public class MainMenu : MonoBehaviour
{
	[SerializeField]
	private Button m_tutorialButton;
	[SerializeField]
	private Button m_newGame;
	[SerializeField]
	private Button m_sandbox;
	[SerializeField]
	private Button m_helpButton;
	[SerializeField]
	private Button m_continuePlaying;
	[SerializeField]
	private Button m_loadGame;
	[SerializeField]
	private Button m_credits;
	[SerializeField]
	private Button m_exit;
	[SerializeField]
	private TMPro.TMP_Text m_loadText;
	[SerializeField]
	private RectTransform m_leftMargin;
	[SerializeField]
	private RectTransform m_rightMargin;
	[SerializeField]
	private RectTransform m_visibleArea;
	[SerializeField]
	private Canvas m_canvas;
	/// <summary>
	/// Compared with the canvas pixel width in OnEnable, so it is a width in pixels.
	/// </summary>
	[SerializeField]
	private float m_maxVisibleArea;
	[SerializeField]
	GameSetupWindow m_gameSetupWindow;
	[SerializeField]
	MenuVehiclesManager m_vehiclesManager;
	[SerializeField]
	GameObject m_darkBg;
	[SerializeField]
	OpenFileDialog m_saveFileDialog;
	[SerializeField]
	Canvas m_windowsCanvas;
	/// <summary>
	/// Alpha given to the continue label when the last save can't be loaded.
	/// </summary>
	[SerializeField] float m_disabledAlpha = 0.25f;

	/// <summary>
	/// Public and static so it outlives the scene change; only NewGame assigns it.
	/// </summary>
	public static Stopwatch loadingSceneTimer;

	private void Awake()
	{
		// These settings and managers are built before any button can start a game, since a game
		// start leaves this scene.
		ScreenSettingsData.Setup();
		new GlobalSettingsManager(DrateLix.SettingsProvider.GlobalSettings);
		new DrateLix.Time.TimeManager(TimeSettings.ParseSpeeds(DrateLix.SettingsProvider.TimeSettings));
		m_tutorialButton.onClick.AddListener(OnStartTutorial);
		m_newGame.onClick.AddListener(OnNewGame);
		m_helpButton.onClick.AddListener(OnShowHelp);
		m_continuePlaying.onClick.AddListener(ContinuePlaying);
		m_loadGame.onClick.AddListener(LoadGame);
		m_credits.onClick.AddListener(ShowCredits);
		m_exit.onClick.AddListener(OnExit);
	}

	public SettingsWindow m_settingsWindowPrefab;
	SettingsWindow m_settingsWindow;

	public TutorialWindow m_tutorialWindowPrefab;
	TutorialWindow m_tutorialWindow;

	public CreditsWindow m_creditsWindowPrefab;
	CreditsWindow m_creditsWindow;


	public void ShowSettings()
	{
		// Each call makes a new instance on the windows canvas; CloseWindow destroys it when the
		// window reports closing.
		m_settingsWindow = Instantiate(m_settingsWindowPrefab, m_windowsCanvas.transform);
		m_settingsWindow.StartShow(CloseWindow);
		m_settingsWindow.mainMenu = true;
	}

	/// <summary>
	/// Shared close callback for the settings, help and credits windows; it destroys the GameObject
	/// the window passes back.
	/// </summary>
	public void CloseWindow(string str, GameObject go)
	{
		Destroy(go);
	}

	public void OnShowHelp()
	{
		m_tutorialWindow = Instantiate(m_tutorialWindowPrefab, m_windowsCanvas.transform);
		m_tutorialWindow.StartShow(CloseWindow);
	}

	public void OnStartTutorial()
	{
		NewGame(GameSetup.CreateTutorial());
	}

	private void Start()
	{
		// The breadcrumb only records the current culture's text info; any exception is swallowed
		// so startup goes on.
		try
		{
			SentrySdk.AddBreadcrumb(CultureInfo.CurrentCulture.TextInfo.ToString());
		}
		catch (Exception)
		{

		}
	}

	private void OnEnable()
	{
		// A missing or unreadable save compares equal to ShortSaveInfo.Null and leaves the
		// continue button disabled.
		ShortSaveInfo lastSave = SaveDataSystem.GetShortSaveInfo(SaveDataSystem.GetLastSavePath());
		bool canLoadSave = !lastSave.Equals(ShortSaveInfo.Null);
		if (canLoadSave)
		{
			var curversion = new Version(Application.version);

			bool canLoad = curversion.CanLoadSaveFrom(lastSave.version);
			SetupLoadButton(canLoad);
		}
		else
			SetupLoadButton(false);

		//Setup visible area size
		float totalWidth = (transform as RectTransform).rect.width;
		// totalWidth is in this panel's layout units and width is in canvas pixels, so the margin
		// is a fraction of totalWidth. Example: totalWidth 1920, pixel width 2560,
		// m_maxVisibleArea 1920 gives a margin of 1920 × 0.25 = 480, so 240 per side and a visible
		// area of 1440.
		float width = m_canvas.pixelRect.width;

		if (width > m_maxVisibleArea)
		{
			float marginWidth = totalWidth * (1f - m_maxVisibleArea / width);
			m_leftMargin.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, marginWidth / 2f);
			m_rightMargin.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, marginWidth / 2f);
			m_visibleArea.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, totalWidth - marginWidth);
		}
		else
		{
			m_leftMargin.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, 0f);
			m_rightMargin.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, 0f);
			m_visibleArea.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, totalWidth);
		}

	}

	void Update()
	{
		// The checks run in priority order: tutorial, then the save dialog, then game setup. Only
		// the first open one is closed, together with the dark background.
		if (KeyBinder.GetKeyDown(KeyActions.ESC))
		{
			if (m_tutorialWindow != null && m_tutorialWindow.gameObject.activeInHierarchy)
			{
				m_tutorialWindow.gameObject.SetActive(false);
				m_darkBg.SetActive(false);
			}
			else if (m_saveFileDialog.gameObject.activeInHierarchy)
			{
				m_saveFileDialog.gameObject.SetActive(false);
				m_darkBg.SetActive(false);
			}
			else if (m_gameSetupWindow.gameObject.activeInHierarchy)
			{
				m_gameSetupWindow.gameObject.SetActive(false);
				m_darkBg.SetActive(false);
			}
		}
	}

	private void SetupLoadButton(bool enabled)
	{
		// Only the continue button changes here; the load button stays interactable.
		m_loadText.alpha = (enabled) ? 1f : m_disabledAlpha;
		m_continuePlaying.interactable = enabled;
	}

	private void ContinuePlaying()
	{
		// The path is checked again on click. If it is now empty the button is disabled instead of
		// loading.
		if (!String.IsNullOrEmpty(SaveDataSystem.GetLastSavePath()))
		{
			GameSceneLoadingData.mode = LoadingMode.LoadGame;
			// fileName is GameSceneLoadingData.fileName, reached through the static import.
			fileName = SaveDataSystem.GetLastSavePath();

			GameLoadingScreen.instance.Show(() =>
			{
				SceneManager.LoadScene("GameScene");
			});
		}
		else
			SetupLoadButton(false);
	}

	private void LoadGame()
	{
		// The close callback is registered before the dialog is shown. OpenedFile is then handed
		// to Setup, so picking a file starts loading.
		m_saveFileDialog.GetComponent<WindowManager.IWindow>().StartShow(OnLoadClosed);
		m_saveFileDialog.gameObject.SetActive(true);
		m_darkBg.SetActive(true);
		m_saveFileDialog.Setup(OpenedFile, null, SaveDataSystem.QuickSaveName, false);
	}

	private void OnLoadClosed(string windowName, GameObject windowObject)
	{
		m_saveFileDialog.gameObject.SetActive(false);
		m_darkBg.SetActive(false);
	}

	private void OnNewGame()
	{
		m_gameSetupWindow.GetComponent<WindowManager.IWindow>().StartShow(OnNewGameClosed);
		m_gameSetupWindow.gameObject.SetActive(true);
		m_darkBg.SetActive(true);
		m_gameSetupWindow.Show(NewGame);
	}

	private void OnNewGameClosed(string windowName, GameObject windowObject)
	{
		m_darkBg.SetActive(false);
		m_gameSetupWindow.gameObject.SetActive(false);
	}

	void NewGame(GameSetup setup)
	{
		// The menu's vehicles are stopped before the scene switch begins.
		m_vehiclesManager.Stop();
		GameSceneLoadingData.mode = GameSceneLoadingData.LoadingMode.NewGame;
		GameSceneLoadingData.setup = setup;

		// Starts timing the load of a new game; continuing or loading a save does not restart it.
		loadingSceneTimer = Stopwatch.StartNew();

		GameLoadingScreen.instance.Show(() =>
		{
			SceneManager.LoadScene("GameScene");
		});
	}

	void ShowCredits()
	{
		m_creditsWindow = Instantiate(m_creditsWindowPrefab, m_windowsCanvas.transform);
		m_creditsWindow.StartShow(CloseWindow);
	}

	void OnExit()
	{
		Application.Quit();
	}

	#region OpenFileDialog.Listener implementation

	public void OpenedFile(string fileName)
	{
		GameSceneLoadingData.mode = GameSceneLoadingData.LoadingMode.LoadGame;
		// The dialog supplies a save name, which is turned into a full path here; ContinuePlaying
		// already holds a full path.
		GameSceneLoadingData.fileName = SaveDataSystem.GetFullPathByName(fileName);
		GameLoadingScreen.instance.Show(() =>
		{
			SceneManager.LoadScene("GameScene");
		});
	}

	public void Canceled()
	{

	}

	public void SaveFileTo(string fileName)
	{

	}
	#endregion
}
