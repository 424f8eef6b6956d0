/*
 * Shows an info window for a selected in-game object, with its name, an on/off switch, move,
 * upgrade, delete and rename buttons, and a right-side content panel chosen per object.
 * ShowInfoFor first drops the subscriptions held for the previously shown object. It then binds
 * the new ObjectEditor through InitWithObjectEditor and loads or reuses the panel named by the
 * object's IContentLayoutProvider, resizing the window to fit. Start, stop and delete go out as
 * commands through CommandManager, while move and upgrade hand the object to the
 * ObjectEditingTool. The buttons and switch are redrawn from m_objectStatus after each status
 * change, and closing unsubscribes and returns the panel to the cache.
 */
using System.Collections.Generic;
using UnityEngine;
using UI;
using UnityEngine.UI;
using DrateLix.Utilities;
using DrateLix.Commands;
using static WindowManager;
using DrateLix.Game.Buildings;
using Settings;
using TMPro;
using UnityEngine.EventSystems;
using UnityEngine.Events;

public class ObjectWindow : Window, IObjectInfoWindow
{
    /// <summary>
    /// Fallback width used by SetupRightPanel whenever a content panel reports a negative
    /// right-panel width.
    /// </summary>
    private const float DefaultRightPanelWidth = 250f;

    /// <summary>
    /// Contract for the right-panel content. ShowActorPanel sets objectWindow, asks for both panel
    /// widths, then calls ShowInfoForActor. ShowInfoFor and UnsubscribeFromUpdate drive the
    /// subscription pair, and window activity changes are forwarded through
    /// ParentWindowActiveStatusChanged.
    /// </summary>
    public interface IActorInfoPanel
    {
        ObjectWindow objectWindow { get; set; }
        /// <summary>
        /// The return value decides whether the left panel is visible, but the out width is applied
        /// to the icon panel only when it is greater than zero.
        /// </summary>
        bool ShouldShowLeftPanel(out float overridenWidth);
        /// <summary>
        /// A negative value makes SetupRightPanel use DefaultRightPanelWidth.
        /// </summary>
        float GetRightPanelWidth();
        void ShowInfoForActor(Actor actor);
        void UpdatePanel();
        void SubscribeForUpdate();
        void UnsubscribeFromUpdate();
        void ParentWindowActiveStatusChanged(bool active);
    }

    public interface IContentLayoutProvider
    {
        /// <summary>
        /// Null makes ShowActorPanel log and fail. An empty string means no right content, and the
        /// left panel is shown. Any other value is a cache key, or a path under
        /// Global.ObjectContentLayouts when the panel is not yet cached.
        /// </summary>
        string contentLayoutPrefab { get; }
    }

    [SerializeField]
    private List<Sprite> m_statusTextures;
    [SerializeField]
    private GameObject m_leftPanel;
    [SerializeField]
    private GameObject m_rightPanel;

    [SerializeField]
    private TMP_Text m_windowHeaderCaption;

    [SerializeField]
    private Toggle m_statusSwitch;
    [SerializeField]
    private Button m_moveButton;
    [SerializeField]
    private Button m_upgradeButton;
    [SerializeField]
    private Button m_deleteButton;
    [SerializeField]
    private PushButton m_pinWindowButton;
    [SerializeField]
    private ToolTipDescription m_onOffSwitchTooltip;


    [SerializeField]
    private ObjectIconPanel m_objectIconPanel;

    [SerializeField]
    private Button m_renameButton;
    [SerializeField]
    private RenameObjectDialogWindow m_renameObjectDialogWindowPrefab;
    /// <summary>
    /// Live rename dialog, set in ShowRenameDialog and cleared in HasBeenClosed; ShouldCloseWindow
    /// closes it only while it is set.
    /// </summary>
    private RenameObjectDialogWindow m_renameObjectDialogWindow;

    public GameObject leftPanel => m_leftPanel;
    public GameObject rightPanel => m_rightPanel;

    public TMP_Text windowHeaderCaption => m_windowHeaderCaption;

    protected ObjectEditor m_objectEditor;
    public ObjectEditor objectEditor => m_objectEditor;

    /// <summary>
    /// Taken from the shown object's GameObject in ShowInfoFor and may be null. It is also tested
    /// as IStoppableObject for the switch and as CheckPointStaff for the destroy hook.
    /// </summary>
    protected IContentLayoutProvider m_contentLayoutProvider;

    /// <summary>
    /// Holds instantiated content panels keyed by prefab name, so showing another object of the
    /// same kind reuses a panel instead of instantiating a new one.
    /// </summary>
    private NamedGameObjectsCache m_panelsCache;

    /// <summary>
    /// The window's own view of the object's state, written by DetermineObjectStatus and
    /// StatusSwitchChanged and read by UpdateStatusControls.
    /// </summary>
    private ObjectStatus m_objectStatus;

    /// <summary>
    /// Current content panel instance and its IActorInfoPanel component; HidePanel clears both
    /// together.
    /// </summary>
    private GameObject m_rightPanelContent;
    private IActorInfoPanel m_infoPanel;

    private InputManager m_inputManager;

    /// <summary>
    /// Non-null only when the shown object has an AirlinerParking component. It switches renaming
    /// to number mode and the header to "title #number".
    /// </summary>
    private AirlinerParking m_airlinerParking;

    /// <summary>
    /// The upgrade button is optional, and its tooltip hooks are added only when it carries a
    /// ButtonTooltipDescription.
    /// </summary>
    private void Awake()
    {
        m_inputManager = DependencyResolver.Get<InputManager>();

        m_panelsCache = ObjectsContainer.GetObjectWindowPanelsCache();

        m_moveButton.onClick.AddListener(MoveObject);
        if (m_upgradeButton != null)
        {
            m_upgradeButton.onClick.AddListener(UpgradeObject);
            var toolTipDescription = m_upgradeButton.GetComponent<ButtonTooltipDescription>();
            if (toolTipDescription != null)
            {
                toolTipDescription.additionalTextFunc += AdditionalTextFunc;
                toolTipDescription.appearDelegate += AppearDelegate;
            }
        }
        m_deleteButton.onClick.AddListener(DeleteObject);
        
        m_statusSwitch.onValueChanged.AddListener(StatusSwitchChanged);
        m_pinWindowButton.GetComponent<Button>().onClick.AddListener(PinWindow);

        m_renameButton.onClick.AddListener(RenameObject);

        m_onOffSwitchTooltip.willAppearDelegate += WillAppearDelegate;
    }

    /// <summary>
    /// Shows the object info panel for the first available upgrade while the upgrade tooltip
    /// appears. Nothing is shown when no upgrade id is returned, but hiding always runs when the
    /// tooltip disappears.
    /// </summary>
    private void AppearDelegate(bool appear)
    {
        if (appear)
        {
            var upgradeSettingsId = DependencyResolver.Get<ConstructionManager>().GetFirstAvailableUpgrade(m_objectEditor.entity.settingsId);
            if (!string.IsNullOrEmpty(upgradeSettingsId))
            {
                var infoData = ObjectInfoPanelDataCreator.CreateForBuildingSettingsId(upgradeSettingsId);
                DependencyResolver.Get<UIController>().ShowObjectInfoPanel(infoData);
            }
        }
        else
        {
            DependencyResolver.Get<UIController>().HideObjectInfoPanel(true);
        }
    }

    /// <summary>
    /// Text appended to the upgrade tooltip: empty while the upgrade button is disabled, otherwise
    /// the localized "Cost" label followed by the money-formatted result of GetUpgradeCost.
    /// </summary>
    private string AdditionalTextFunc()
    {
        if (!m_upgradeButton.interactable)
            return string.Empty;

        return ". " + LocalizationManager.GetLocalized("Cost") + ":" + StringFormatHelper.ConvertToMoneyFormat(GetUpgradeCost(), 2);
    }

    /// <summary>
    /// The price comes from MoveCommand.GetPrice between the current settings id and the first
    /// available upgrade id.
    /// </summary>
    private float GetUpgradeCost()
    {
        var upgradeSettingsId = DependencyResolver.Get<ConstructionManager>().GetFirstAvailableUpgrade(m_objectEditor.entity.settingsId);
        return MoveCommand.GetPrice(m_objectEditor.entity.settingsId, upgradeSettingsId);
    }

    public void RenameObject()
    {
        SoundManager.mainAudio.PlaySound("Play_On");

        ShowRenameDialog();
    }

    private void ShowRenameDialog()
    {
        // Disabling the button keeps a second dialog from opening; HasBeenClosed enables it again.
        m_renameButton.interactable = false;

        m_renameObjectDialogWindow = Instantiate(m_renameObjectDialogWindowPrefab, transform);

        // A parking is renamed by its number and any other object by its name, each passing its
        // own Setup arguments.
        if (m_airlinerParking != null)
        {
            m_renameObjectDialogWindow.Setup(m_airlinerParking.number.ToString(), 2, true);
        }
        else
        {
            m_renameObjectDialogWindow.Setup(GetName(), 20, false);
        }

        m_renameObjectDialogWindow.hasBeenRenamed += HasBeenRenamed;
        m_renameObjectDialogWindow.hasBeenClosed += HasBeenClosed;
        // Validation rule: an ordinary name is rejected if any Actor building already has exactly
        // that name. A parking number must parse as a byte (0–255) and be unused by every other
        // parking.
        m_renameObjectDialogWindow.onValidate += (string newName) => 
        {
            var airfieldBuildingsManager = DependencyResolver.Get<AirfieldBuildingsManager>();

            if (m_airlinerParking == null)
            {
                return !(airfieldBuildingsManager.GetAllOfTypeAirfieldBuildings(typeof(Actor)).Find(x => x.entity.name == newName));
            }
            else
            {
                byte number;

                // For example, "12" passes this check, while "300" or "A1" are rejected.
                if (byte.TryParse(newName, out number) == false)
                {
                    return false;
                }

                return !(airfieldBuildingsManager.GetAllOfTypeAirfieldBuildings(typeof(AirlinerParking)).Find(x => ((AirlinerParking)x).number == number));
            }
        };
    }

    /// <summary>
    /// A parking gets its number set from the text, the header rebuilt as "title #number", and the
    /// actor's name set to that header. For other objects the typed name goes to both the header
    /// and the actor, when an Actor is present.
    /// </summary>
    private void HasBeenRenamed(string newName)
    {
        var actor = m_objectEditor.gameObject.GetComponent<Actor>();

        if (this.m_airlinerParking != null)
        {
            this.m_airlinerParking.SetNumber(System.Convert.ToInt32(newName));
            m_windowHeaderCaption.text = GetNameWithNumber();
            actor.entity.name = m_windowHeaderCaption.text;
        }
        else
        {
            m_windowHeaderCaption.text = newName;
            if (actor != null)
            {
                actor.entity.name = newName;
            }
        }
    }

    /// <summary>
    /// Restores the rename button, detaches the two handlers, closes the dialog and clears the
    /// field, so ShouldCloseWindow finds nothing left to close.
    /// </summary>
    private void HasBeenClosed()
    {
        m_renameButton.interactable = true;
        m_renameObjectDialogWindow.hasBeenRenamed -= HasBeenRenamed;
        m_renameObjectDialogWindow.hasBeenClosed -= HasBeenClosed;
        m_renameObjectDialogWindow.Close();

        m_renameObjectDialogWindow = null;
    }

    /// <summary>
    /// Picks the switch tooltip title by priority: a fresh, stopped object is told it will start
    /// after leaving build mode, a stopping object gets the editor's own description, and a
    /// non-removable object gets the can't-stop text. Otherwise the title is left as it was.
    /// </summary>
    private void WillAppearDelegate(ToolTipDescription obj)
    {
        if (m_objectEditor.entity.isFresh && m_objectEditor.IsStopped())
        {
            obj.title = LocalizationManager.GetLocalized("OBJECT_WILL_START_WORKING_AFTER_EXITING_OF_BUILD_MODE_STRING");
            return;
        }

        if (m_objectEditor.IsStopping())
        {
            obj.title = m_objectEditor.stoppingStatusDescription;
            return;
        }

        var removable = m_objectEditor.Removable();
        if (!removable)
        {
            obj.title = LocalizationManager.GetLocalized("SORRY_THIS_OBJECT_CANT_BE_STOPPED");
        }
    }

    /// <summary>
    /// Makes the shared ObjectEditingTool the active input tool for this object; the tool carries
    /// out the move.
    /// </summary>
    private void MoveObject()
    {
        var objTool = Tool.ToolByName(nameof(ObjectEditingTool)) as ObjectEditingTool;
        objTool.Setup(m_objectEditor);
        m_inputManager.SetActiveTool(objTool);
    }

    /// <summary>
    /// Uses the same tool as MoveObject, set up with the first available upgrade's settings id as
    /// the target.
    /// </summary>
    private void UpgradeObject()
    {
        var objTool = Tool.ToolByName(nameof(ObjectEditingTool)) as ObjectEditingTool;

        var settingsId = m_objectEditor.GetObjectSettingsId();
        var upgradeSettingsId = DependencyResolver.Get<ConstructionManager>().GetFirstAvailableUpgrade(settingsId);
        objTool.Setup(m_objectEditor, upgradeSettingsId);
        m_inputManager.SetActiveTool(objTool);
    }

    /// <summary>
    /// Flips the pinned state read from the SimpleWindow on this GameObject.
    /// </summary>
    private void PinWindow()
    {
        var window = GetComponent<SimpleWindow>() as IWindow;
        var pinState = !window.isPinned;

        SetPinned(pinState);
    }

    /// <summary>
    /// Keeps the pin button's pushed look matched to the window's pinned flag.
    /// </summary>
    private void SetPinned(bool pinned)
    {
        var window = GetComponent<SimpleWindow>() as IWindow;
        window.isPinned = pinned;

        m_pinWindowButton.pushed = pinned;
    }

    private void DeleteObject() => DeleteObject(m_objectEditor);

    /// <summary>
    /// Static so callers can delete without an open window. Removal runs as three commands in a
    /// fixed order: enter build mode, remove the entity, leave build mode. When a prompt is
    /// required, this sequence runs only inside the confirm callback, which returns true.
    /// </summary>
    public static void DeleteObject(ObjectEditor objectEditor)
    {
        if (objectEditor.IsDeletionPromptRequired())
        {
            var uiController = DependencyResolver.Get<UIController>();
            uiController.windowManager.ShowPromptWindow(objectEditor.GetDeletionPromptProvider(), null, null, null, () =>
            {
                var buildModeChange = new BuildModeChanged(true);
                var buildModeChangeRevert = new BuildModeChanged(false);
                var removeCommand = new RemoveCommand(objectEditor.objectEntityId);

                var commandManager = DependencyResolver.Get<CommandManager>();

                commandManager.CheckAndExecute(buildModeChange);
                commandManager.CheckAndExecute(removeCommand);
                commandManager.CheckAndExecute(buildModeChangeRevert);

                return true;
            });
        }
        else
        {
            var buildModeChange = new BuildModeChanged(true);
            var buildModeChangeRevert = new BuildModeChanged(false);
            var removeCommand = new RemoveCommand(objectEditor.objectEntityId);

            var commandManager = DependencyResolver.Get<CommandManager>();

            commandManager.CheckAndExecute(buildModeChange);
            commandManager.CheckAndExecute(removeCommand);
            commandManager.CheckAndExecute(buildModeChangeRevert);
        }
    }

    private string GetName()
    {
        return m_objectEditor.GetObjectName();
    }

    /// <summary>
    /// With a null editor, the field is cleared and nothing else is set up. Status is computed
    /// before the controls are refreshed, and the header is overwritten with the numbered form once
    /// a parking is detected. The switch is hidden for unswitchable-tagged buildings and land
    /// pieces.
    /// </summary>
    public virtual void InitWithObjectEditor(ObjectEditor objectEditor)
    {
        m_objectEditor = objectEditor;

        if (m_objectEditor == null)
        {
            return;
        }

        m_windowHeaderCaption.text = GetName();

        DetermineObjectStatus();
        UpdateStatusControls();

        m_objectIconPanel.InitAndSubscribe(objectEditor);

        m_objectEditor.hasBeenStoppedEvent += TerminalObjectHasBeenStopped;

        m_airlinerParking = m_objectEditor.gameObject.GetComponent<AirlinerParking>();

        if (m_airlinerParking != null)
        {
            m_windowHeaderCaption.text = GetNameWithNumber();
        }

        bool isUnswitchable = m_objectEditor.gameObject.GetComponent<UnswitchableBuildingTag>() != null ||
                              m_objectEditor.gameObject.GetComponent<LandPiece>() != null;
        m_statusSwitch.gameObject.SetActive(!isUnswitchable);
    }

    /// <summary>
    /// For example, title "Parking" with number 7 gives "Parking #7".
    /// </summary>
    private string GetNameWithNumber()
    {
        return $"{m_airlinerParking.buildingSettingsCommon.title} #{m_airlinerParking.number.ToString()}";
    }

    /// <summary>
    /// Stopped is checked first, so an object that is both stopped and stopping counts as Stopped.
    /// </summary>
    private void DetermineObjectStatus()
    {
        if (m_objectEditor.IsStopped())
        {
            m_objectStatus = ObjectStatus.Stopped;
        }
        else if (m_objectEditor.IsStopping())
        {
            m_objectStatus = ObjectStatus.Stopping;
        }
        else
        {
            m_objectStatus = ObjectStatus.Open;
        }
    }

    /// <summary>
    /// Handler for the editor's hasBeenStoppedEvent; it re-reads the state from the editor rather
    /// than from the event argument.
    /// </summary>
    private void TerminalObjectHasBeenStopped(IStoppableObject terminalObject)
    {
        DetermineObjectStatus();

        UpdateStatusControls();
    }

    /// <summary>
    /// Turning the switch on sends Start and marks the status Open at once, whether or not the
    /// command passes its check. Turning it off only records Stopped for an already stopped object;
    /// otherwise it marks Stopping and sends Stop.
    /// </summary>
    public void StatusSwitchChanged(bool newValue)
    {
        if (newValue)
        {
            SoundManager.mainAudio.PlaySound("Play_On");
            StartWorking(m_objectEditor);
            m_objectStatus = ObjectStatus.Open;
        }
        else
        {
            SoundManager.mainAudio.PlaySound("Play_Off");
            if (m_objectEditor.IsStopped())
                m_objectStatus = ObjectStatus.Stopped;
            else
            {
                m_objectStatus = ObjectStatus.Stopping;
                StopWorking(m_objectEditor);
            }
        }

        UpdateStatusControls();
    }

    private void StartWorking(ObjectEditor editor)
    {
        ChangeStateOfObject(editor, false);
    }

    private void StopWorking(ObjectEditor editor)
    {
        ChangeStateOfObject(editor, true);
    }

    /// <summary>
    /// The command runs only when CheckCommand passes; the blocker is ignored, so a blocked change
    /// fails silently.
    /// </summary>
    private void ChangeStateOfObject(ObjectEditor editor, bool stop)
    {
        ICommand command = new ChangeBuildingStateCommand(editor.entity.entityId, stop ? ChangeBuildingStateCommand.State.Stop : ChangeBuildingStateCommand.State.Start);

        CommandManager commandManager = DependencyResolver.Get<CommandManager>();
        CommandBlocker blocker;
        if (commandManager.CheckCommand(command, out blocker))
        {
            commandManager.ExecuteCommand(command);
        }
    }

    /// <summary>
    /// Everything starts disabled, and move, delete and upgrade are enabled only in the Stopped
    /// state. Assigning isOn invokes StatusSwitchChanged when the value actually changes, so a
    /// refresh can pass through that handler.
    /// </summary>
    private void UpdateStatusControls()
    {
        // When the content layout provider is an IStoppableObject, the switch follows its
        // Removable(); otherwise it is always interactable.
        m_statusSwitch.interactable = m_contentLayoutProvider is IStoppableObject contentLayout ? contentLayout.Removable() : true;

        m_deleteButton.interactable = false;
        m_moveButton.interactable = false;
        if (m_upgradeButton != null)
        {
            m_upgradeButton.interactable = false;
            // The button is visible whenever the settings define an upgrade id, but it is
            // interactable only if an upgrade is currently available.
            m_upgradeButton.gameObject.SetActive(HasUpgrade());
        }

        switch (m_objectStatus)
        {
            case ObjectStatus.Open:
                m_statusSwitch.isOn = true;
                break;
            case ObjectStatus.Stopped:
                m_deleteButton.interactable = true;
                m_moveButton.interactable = true;
                if (m_upgradeButton != null)
                {
                    m_upgradeButton.interactable = IsUpgradeAvailable();
                }
                m_statusSwitch.isOn = false;
                break;
            case ObjectStatus.Stopping:
                m_statusSwitch.isOn = false;
                break;
        }
    }

    /// <summary>
    /// Returns false when the object's settings id has no entry in buildingSettings.
    /// </summary>
    private bool HasUpgrade()
    {
        BuildingsSettingsCommon settings;
        if (!DependencyResolver.Get<ConstructionManager>().buildingSettings.TryGetValue(m_objectEditor.entity.settingsId, out settings))
        {
            return false;
        }

        return !string.IsNullOrEmpty(settings.upgradeId);
    }

    /// <summary>
    /// Availability here means GetFirstAvailableUpgrade returned non-null, unlike HasUpgrade, which
    /// checks the settings' upgradeId text.
    /// </summary>
    private bool IsUpgradeAvailable()
    {
        var constructionManager = DependencyResolver.Get<ConstructionManager>();
        return constructionManager.GetFirstAvailableUpgrade(m_objectEditor.entity.settingsId) != null;
    }

    /// <summary>
    /// Plays the camera pan sound and moves the camera to the object's world position.
    /// </summary>
    public void LocateObject()
    {
        SoundManager.mainAudio.PlaySound("Play_CameraPan");

        var camera = DependencyResolver.Get<SHCamera>();
        camera.GoTo(m_objectEditor.gameObject.transform.position);
    }

    /// <summary>
    /// Detaches the stop handler in case the window is destroyed without WindowWillBeClosed running
    /// first.
    /// </summary>
    private void OnDestroy()
    {
        if (m_objectEditor != null)
        {
            m_objectEditor.hasBeenStoppedEvent -= TerminalObjectHasBeenStopped;
        }
    }

    public void ChangedActiveStatus(bool active)
    {
        m_infoPanel?.ParentWindowActiveStatusChanged(active);
    }
    

    /// <summary>
    /// Accepts either an ObjectEditorLink or an ObjectEditor; any other object type compares as
    /// null.
    /// </summary>
    public bool IsShowingInfoFor(IClickableObject obj)
    {
        var editor = obj as ObjectEditorLink;
        var go = editor == null ? (obj as ObjectEditor) : editor.objectEditor;
        return go == m_objectEditor;
    }

    #region Operations
    /// <summary>
    /// The old object must be unsubscribed before m_contentLayoutProvider is replaced, because
    /// unsubscription reads it to detach the CheckPointStaff hook. A CheckPointStaff provider
    /// closes this window when its DestroyedInfo fires.
    /// </summary>
    public virtual bool ShowInfoFor(IClickableObject obj)
    {
        var provider = obj as IObjectEditorProvider;
        ObjectEditor objectEditor = provider == null ? (obj as ObjectEditor) : provider.objectEditor;

        UnsubscribeFromShownObject();

        m_contentLayoutProvider = objectEditor.gameObject.GetComponent<IContentLayoutProvider>();
        InitWithObjectEditor(objectEditor);
        bool result = ShowActorPanel(m_contentLayoutProvider);

        var checkPoint = m_contentLayoutProvider as CheckPointStaff;
        if (checkPoint != null)
        {
            checkPoint.DestroyedInfo += CloseWindow;
        }

        SubscribeForUpdate();

        return result;
    }

    protected virtual void SubscribeForUpdate()
    {
        m_infoPanel?.SubscribeForUpdate();
    }

    /// <summary>
    /// Also clears the icon panel, pairing with InitAndSubscribe in InitWithObjectEditor.
    /// </summary>
    protected virtual void UnsubscribeFromUpdate()
    {
        m_infoPanel?.UnsubscribeFromUpdate();
        m_objectIconPanel.ClearAndUnsubscribe();
    }

    private bool ShowActorPanel(IContentLayoutProvider provider)
    {
        // A null provider maps to an empty name, so the object is shown with no right content and
        // with the left panel visible.
        string panelPrefab = provider == null ? string.Empty : provider.contentLayoutPrefab;
        if (panelPrefab == null)
        {
            Debug.Log("No content layout found for prefab type(" + provider.GetType() + ")");
            return false;
        }

        // Returns any previous panel to the cache and unpins the window before the new one is
        // shown.
        HidePanel();

        GameObject panel = null;
        if (panelPrefab != string.Empty)
        {
            panel = m_panelsCache.GetGameObjectByName(panelPrefab);
            if (panel == null)
            {
                var prefab = ResourceLoader.Load<GameObject>(Global.ObjectContentLayouts + panelPrefab);
                if (prefab == null)
                {
                    Debug.Log("Content layout not found at path - " + Global.ObjectContentLayouts + panelPrefab);
                    return false;
                }

                panel = Object.Instantiate(prefab, rightPanel.transform);
                m_panelsCache.AddGameObjectWithName(panelPrefab, panel);
            }
            else
            {
                // A cached panel is reparented under this window's right panel before reuse.
                panel.transform.SetParent(m_rightPanel.transform);
            }
        }

        if (panel != null)
        {
            panel.SetActive(true);

            m_infoPanel = panel.GetComponent<IActorInfoPanel>();
            m_infoPanel.objectWindow = this;

            // The left panel's active state must be set before SetupRightPanel, because that width
            // sum reads leftPanel.activeSelf.
            bool showLeftPanel = m_infoPanel.ShouldShowLeftPanel(out float leftWidth);
            SetupLeftPanel(leftWidth);
            m_leftPanel.SetActive(showLeftPanel);

            SetupRightPanel(m_infoPanel.GetRightPanelWidth());

            var actor = provider as Actor;
            m_infoPanel.ShowInfoForActor(actor);

            // Non-actor providers such as land pieces are passed to LandPieceContentLayout through
            // its own entry point.
            if (actor == null)
            {
                if (m_infoPanel is LandPieceContentLayout landContentLayout)
                {
                    landContentLayout.ShowInfoForLand(provider as LandPiece);
                }
            }

            m_rightPanelContent = panel;
        }
        else
        {
            m_leftPanel.SetActive(true);
        }

        return true;
    }

    /// <summary>
    /// Hides the content into the cache instead of destroying it, and always unpins the window.
    /// </summary>
    private void HidePanel()
    {
        if (m_rightPanelContent != null)
        {
            m_panelsCache.HideGameObject(m_rightPanelContent);
            m_rightPanelContent = null;
            m_infoPanel = null;
        }

        SetPinned(false);
    }

    private void SetupLeftPanel(float newWidth)
    {
        if (newWidth > 0)
        {
            m_objectIconPanel.GetComponent<LayoutElement>().preferredWidth = newWidth;
        }
    }

    /// <summary>
    /// The window width is the left panel's width, when it is active, plus the right width; the
    /// height is kept. For example, a left width of 120 with -1 reported gives 120 + 250 = 370, and
    /// a hidden left panel gives 250.
    /// </summary>
    private void SetupRightPanel(float newWidth)
    {
        if (newWidth < 0)
        {
            newWidth = DefaultRightPanelWidth;
        }

        var leftRect = leftPanel.transform as RectTransform;
        var thisRect = transform as RectTransform;
        Vector2 windowSize = thisRect.sizeDelta;
        windowSize.x = (leftPanel.activeSelf ? leftRect.sizeDelta.x : 0f) + newWidth;
        thisRect.sizeDelta = windowSize;
    }
    #endregion

    /// <summary>
    /// Closing is never refused; an open rename dialog is closed first.
    /// </summary>
    public override bool ShouldCloseWindow()
    {
        if (m_renameObjectDialogWindow != null)
        {
            m_renameObjectDialogWindow.Close();
        }

        return true;
    }

    /// <summary>
    /// Unsubscribes, forgets the parking and returns the content panel to the cache before the
    /// window goes away.
    /// </summary>
    public override void WindowWillBeClosed()
    {
        SoundManager.mainAudio.PlaySound("Play_WindowClose");

        UnsubscribeFromShownObject();

        m_airlinerParking = null;

        HidePanel();
    }

    /// <summary>
    /// Reads the current m_objectEditor and m_contentLayoutProvider, so it must run before either
    /// is replaced.
    /// </summary>
    private void UnsubscribeFromShownObject()
    {
        UnsubscribeFromUpdate();

        if (m_objectEditor != null)
        {
            m_objectEditor.hasBeenStoppedEvent -= TerminalObjectHasBeenStopped;
        }

        var checkPoint = m_contentLayoutProvider as CheckPointStaff;
        if (checkPoint != null)
        {
            checkPoint.DestroyedInfo -= CloseWindow;
        }
    }

    /// <summary>
    /// Forwards the new active state to the content panel when one is shown.
    /// </summary>
    public override void WindowStatusChanged(bool isActive)
    {
        SoundManager.mainAudio.PlaySound("Play_WindowOpen");

        m_infoPanel?.ParentWindowActiveStatusChanged(isActive);
    }
    
    /// <summary>
    /// Closed means this window's own GameObject is inactive, regardless of its parents.
    /// </summary>
    public bool isClosed => !gameObject.activeSelf;
}
