/*
 * Pause menu window run by WindowManager, whose buttons are wired once in Awake to GameController
 * and UIController actions. StartShow pauses time, turns game input off, keeps the manager's state
 * callback and plays the open sound. TryClose reverses this: it plays the close sound, reports
 * through the kept callback, resumes time and turns input back on. If TryClose runs before any
 * StartShow, the callback is null and is skipped, but time is still resumed.
 */
using UnityEngine;
using UnityEngine.UI;
using DrateLix.Utilities;
using DrateLix.Time;

public class PauseMenu : MonoBehaviour, WindowManager.IWindow
{
    [SerializeField] private Button m_newGameButton;
    [SerializeField] private Button m_saveGameButton;
    [SerializeField] private Button m_loadGameButton;
    [SerializeField] private Button m_showOptionButton;
    [SerializeField] private Button m_resumeButton;
    [SerializeField] private Button m_tutorialButton;
    [SerializeField] private Button m_startTutorialButton;
    [SerializeField] private Button m_exitGameButton;
    [SerializeField] private Button m_exitMainMenuButton;

    /// <summary>
    /// Set in StartShow and invoked with the window name and object when the menu closes.
    /// </summary>
    private System.Action<string, GameObject> m_stateChanged;
    private UIController m_uiController;
    private void Awake()
    {
        DependencyResolver.Get<GameController>();

        m_newGameButton.onClick.AddListener(OnNewGame);
        m_saveGameButton.onClick.AddListener(OpenSaveWindow);
        m_loadGameButton.onClick.AddListener(OpenLoadWindow);
        m_tutorialButton.onClick.AddListener(OnShowTutorial);
        m_startTutorialButton.onClick.AddListener(OnStartTutorial);
        // A lambda is used because TryClose's optional parameter keeps it from matching the
        // button's no-argument listener type.
        m_resumeButton.onClick.AddListener(() => { TryClose(); });
        m_exitGameButton.onClick.AddListener(OnExitGame);
        m_exitMainMenuButton.onClick.AddListener(OnExitMainMenu);
        m_showOptionButton.onClick.AddListener(ShowOptionsWindow);
        m_uiController = DependencyResolver.Get<UIController>();
    }

    private void OnEnable()
    {
        // The tooltip is hidden on both enable and disable so that none stays over the menu or
        // after it.
        DependencyResolver.Get<UIController>().HideToolTip();
    }

    private void OnDisable()
    {
        DependencyResolver.Get<UIController>().HideToolTip();
    }

    private void OnShowTutorial()
    {
        m_uiController.ToggleTutorialWindow();
    }

    private void OnStartTutorial()
    {
        DependencyResolver.Get<GameController>().NewGame(GameSetup.CreateTutorial());
    }

    private void OnNewGame()
    {
        GameController gc = DependencyResolver.Get<GameController>();
        // The game setup window is opened by name, and the setup the user confirms is passed to
        // NewGame through the captured controller.
        DependencyResolver
            .Get<UIController>().windowManager.OpenWindow<GameSetupWindow>("GameSetupWindow")
            .Show((GameSetup setup) => { gc.NewGame(setup); });
    }

    private void OpenSaveWindow()
    {
        GameController gc = DependencyResolver.Get<GameController>();
        // The save dialog gets the save callback, the name validator, and AutoSaveName as its name
        // argument, followed by a true flag.
        DependencyResolver
            .Get<UIController>().windowManager.OpenWindow<OpenFileDialog>("SaveFileDialog")
            .Setup((string file) => { gc.SaveFile(file); },
                CheckValidName,
                SaveDataSystem.AutoSaveName,
                true);
    }

    private bool CheckValidName(string fileName)
    {
        return SaveDataSystem.CheckIfValid(fileName);
    }

    // Open load window and pass delegate that loads the chosen file
    public void OpenLoadWindow()
    {
        OpenFileDialog dialog = DependencyResolver.Get<UIController>().windowManager.OpenWindow<OpenFileDialog>("SaveFileDialog");
        GameController gc = DependencyResolver.Get<GameController>();
        // The load dialog reuses the same "SaveFileDialog" window with no name validator and with
        // QuickSaveName as its name argument.
        dialog.Setup((string file) => { gc.LoadFile(file); },
            null,
            SaveDataSystem.QuickSaveName);
    }

    public void ShowOptionsWindow()
    {
        m_uiController.ToggleOptionsWindow();
    }

    #region Exit methods

    public void OnExitGame()
    {
        DependencyResolver.Get<UIController>().OnExitToDesktop();
    }

    public void OnExitMainMenu()
    {
        DependencyResolver.Get<UIController>().OnExitToMain();
    }

    #endregion

    #region IWindow
    public string windowName { get; set; }
    public bool isPinned { get; set; }
    /// <summary>
    /// Reports this window to WindowManager as a System window.
    /// </summary>
    public WindowManager.Type type => WindowManager.Type.System;
    public void StartShow(System.Action<string, GameObject> action)
    {
        TimeManager.Pause();
        DependencyResolver.Get<InputsManager>().gameInput.isEnabled = false;
        m_stateChanged = action;

        SoundManager.mainAudio.PlaySound("Play_WindowOpen");
    }

    public void Select() {}

    public void Deselect() {}

    /// <summary>
    /// The close callback runs before time is resumed and input is turned back on.
    /// </summary>
    public void TryClose(bool force = false)
    {
        SoundManager.mainAudio.PlaySound("Play_WindowClose");
        m_stateChanged?.Invoke(windowName, gameObject);
        TimeManager.Resume();
        DependencyResolver.Get<InputsManager>().gameInput.isEnabled = true;
    }

    public RectTransform GetRect()
    {
        // The 'as' cast yields null if this object's transform is not a RectTransform.
        return transform as RectTransform;
    }
    #endregion
}
