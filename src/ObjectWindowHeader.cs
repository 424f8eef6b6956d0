/*
 * Builds the header strip of an object window for one building: caption, on/off switch, move,
 * upgrade, delete, locate, pin and rename controls. ShowInfoFor or InitWithObjectEditor binds it
 * to an ObjectEditor, and every button handler then works through that editor. m_objectStatus is
 * the shared state: DetermineObjectStatus and StatusSwitchChanged set it, and UpdateStatusControls
 * turns it into interactable flags. The editor's hasBeenStoppedEvent completes the Stopping to
 * Stopped step. Hide or OnDestroy drops that subscription. Renaming opens a child dialog that
 * sends the new name back through events.
 */
using DG.Tweening;
using DrateLix;
using DrateLix.Commands;
using DrateLix.Game.Buildings;
using DrateLix.Utilities;
using System;
using TMPro;
using UI;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;
using UnityEngine.UI;
using static WindowManager;
using XNode;

public sealed class ObjectWindowHeader : MonoBehaviour
{
    /// <summary>
    /// Assigned in the Inspector but not read by any method here.
    /// </summary>
    [SerializeField] private SpriteListObject m_statusTextures;
    [SerializeField] private TMP_Text m_windowHeaderCaption;
    [SerializeField] private Toggle m_statusSwitch;
    [SerializeField] private Button m_moveButton;
    [SerializeField] private Button m_upgradeButton;
    [SerializeField] private Button m_deleteButton;
    [SerializeField] private Button m_gotoButton;
    [SerializeField] private PushButton m_pinWindowButton;
    [SerializeField] private Button m_renameButton;
    [SerializeField] private ToolTipDescription m_onOffSwitchTooltip;
    /// <summary>
    /// Object that carries the IWindow component, read for pin state each time it is needed rather
    /// than cached.
    /// </summary>
    [SerializeField] private GameObject iWindow;
    [SerializeField] private RenameObjectDialogWindow m_renameObjectDialogWindowPrefab;
    /// <summary>
    /// Live rename dialog, or null when none is open; ShowRenameDialog sets it and HasBeenClosed
    /// clears it.
    /// </summary>
    private RenameObjectDialogWindow m_renameObjectDialogWindow;

    public TMP_Text windowHeaderCaption => m_windowHeaderCaption;

    private ObjectEditor m_objectEditor;
    private ObjectStatus m_objectStatus;
    /// <summary>
    /// Layout provider found on the edited object; UpdateStatusControls uses it to decide whether
    /// the switch may be used.
    /// </summary>
    private ObjectWindow.IContentLayoutProvider m_actor;

    private InputManager m_inputManager;

    private void Awake()
    {
        m_inputManager = DependencyResolver.Get<InputManager>();
        m_moveButton.onClick.AddListener(MoveObject);
        m_upgradeButton.onClick.AddListener(UpgradeObject);

        // The tooltip hooks are attached only when the upgrade button carries a
        // ButtonTooltipDescription; otherwise it has no tooltip.
        var b = m_upgradeButton.GetComponent<ButtonTooltipDescription>();
        if (b != null)
        {
            b.additionalTextFunc += AdditionalTextFunc;
            b.appearDelegate += AppearDelegate;
        }
        
        m_deleteButton.onClick.AddListener(DeleteObject);
        m_onOffSwitchTooltip.willAppearDelegate += WillAppearDelegate;
        m_statusSwitch.onValueChanged.AddListener(StatusSwitchChanged);
        m_gotoButton.onClick.AddListener(LocateObject);
        m_pinWindowButton.GetComponent<Button>().onClick.AddListener(PinWindow);
        m_renameButton.onClick.AddListener(RenameObject);
    }

    /// <summary>
    /// While the upgrade tooltip is shown, an info panel previews the target building. The first
    /// available upgrade is tried first; when there is none, the settings' upgradeId is used, so a
    /// locked upgrade is still previewed.
    /// </summary>
    private void AppearDelegate(bool appear)
    {
        if (appear)
        {
            var buildingId = DependencyResolver.Get<ConstructionManager>()
                .GetFirstAvailableUpgrade(m_objectEditor.entity.settingsId);
            if (string.IsNullOrEmpty(buildingId) && DependencyResolver.Get<ConstructionManager>()
                    .buildingSettings.TryGetValue(m_objectEditor.entity.settingsId, out var commonSettings))
                buildingId = commonSettings.upgradeId;
            if (!string.IsNullOrEmpty(buildingId))
            {
                var data = ObjectInfoPanelDataCreator.CreateForBuildingSettingsId(buildingId);
                DependencyResolver.Get<UIController>().ShowObjectInfoPanel(data);
            }
        }
        else
        {
            DependencyResolver.Get<UIController>().HideObjectInfoPanel(true);
        }
    }

    /// <summary>
    /// Adds the cost suffix to the upgrade tooltip only while the button is interactable, which
    /// UpdateStatusControls allows only for a stopped object with an available upgrade.
    /// </summary>
    private string AdditionalTextFunc()
    {
        if (!m_upgradeButton.interactable)
        {
            return string.Empty;
        }
        
        return ". " + LocalizationManager.GetLocalized("Cost") + ":" +
               StringFormatHelper.ConvertToMoneyFormat(GetUpgradeCost());
    }

    /// <summary>
    /// The price comes from MoveCommand.GetPrice, from the current settings id to the first
    /// available upgrade.
    /// </summary>
    private float GetUpgradeCost()
    {
        return MoveCommand.GetPrice(m_objectEditor.entity.settingsId,
            DependencyResolver.Get<ConstructionManager>().GetFirstAvailableUpgrade(m_objectEditor.entity.settingsId));
    }

    /// <summary>
    /// Stops status callbacks for the editor and unpins the window, so a hidden header leaves no
    /// pinned state behind.
    /// </summary>
    public void Hide()
    {
        m_objectEditor.hasBeenStoppedEvent -= TerminalObjectHasBeenStopped;
        SetPinned(false);
    }

    /// <summary>
    /// The title is chosen in this order: fresh and stopped, stopping, cannot be removed. If none
    /// applies, the tooltip keeps the title it already has.
    /// </summary>
    void WillAppearDelegate(ToolTipDescription obj)
    {
        if (m_objectEditor.entity.isFresh && m_objectEditor.IsStopped())
        {
            obj.title = LocalizationManager.GetLocalized("OBJECT_WILL_START_WORKING_AFTER_EXITING_OF_BUILD_MODE_STRING");
        }
        else if (m_objectEditor.IsStopping())
        {
            obj.title = m_objectEditor.stoppingStatusDescription;
        }
        else if (!m_objectEditor.Removable())
        {
            obj.title = LocalizationManager.GetLocalized("SORRY_THIS_OBJECT_CANT_BE_STOPPED");
        }
    }

    /// <summary>
    /// A null target id makes the editing tool move the object; UpgradeObject passes an upgrade id
    /// instead.
    /// </summary>
    private void MoveObject()
    {
        var refObjectCommand = Tool.ToolByName("ObjectEditingTool") as ObjectEditingTool;
        refObjectCommand.Setup(m_objectEditor, null);
        m_inputManager.SetActiveTool(refObjectCommand);
    }
    
    private void UpgradeObject()
    {
        var refObjectCommand = Tool.ToolByName("ObjectEditingTool") as ObjectEditingTool;
        var buildingId = DependencyResolver.Get<ConstructionManager>()
            .GetFirstAvailableUpgrade(m_objectEditor.GetObjectSettingsId());
        refObjectCommand.Setup(m_objectEditor, buildingId);
        m_inputManager.SetActiveTool(refObjectCommand);
    }

    private void DeleteObject()
    {
        ObjectWindow.DeleteObject(m_objectEditor);
    }

    /// <summary>
    /// A null editor is stored and nothing else happens. PrepareObjectStateHandlers runs before the
    /// status is read, and the stop event is subscribed last.
    /// </summary>
    public void InitWithObjectEditor(ObjectEditor objectEditor)
    {
        m_objectEditor = objectEditor;
        if (m_objectEditor == null)
            return;

        m_objectEditor.PrepareObjectStateHandlers();
        
        m_windowHeaderCaption.text = GetName();
        DetermineObjectStatus();
        UpdateStatusControls();
        m_objectEditor.hasBeenStoppedEvent += TerminalObjectHasBeenStopped;
    }

    /// <summary>
    /// Removes every "(Clone)" from the entity name, so "Hangar(Clone)" shows as "Hangar".
    /// </summary>
    private string GetName()
    {
        return m_objectEditor.gameObject.GetComponent<Actor>().entity.name.Replace("(Clone)", "");
    }

    private void PinWindow()
    {
        var w = iWindow.GetComponent<IWindow>();
        SetPinned(!w.isPinned);
    }

    private void SetPinned(bool pinned)
    {
        iWindow.GetComponent<IWindow>().isPinned = pinned;
        m_pinWindowButton.pushed = pinned;
    }

    /// <summary>
    /// Stopped is checked before stopping, so an object that reports both is shown as Stopped.
    /// </summary>
    private void DetermineObjectStatus()
    {
        m_objectStatus = m_objectEditor.IsStopped() ?
            ObjectStatus.Stopped : (m_objectEditor.IsStopping() ? ObjectStatus.Stopping : ObjectStatus.Open);
    }

    /// <summary>
    /// Raised once a stop finishes, which moves the header from Stopping to Stopped.
    /// </summary>
    private void TerminalObjectHasBeenStopped(IStoppableObject terminalObject)
    {
        DetermineObjectStatus();
        UpdateStatusControls();
    }

    /// <summary>
    /// Switching on sends a start command and sets Open at once. Switching off sends a stop only
    /// when the object is not already stopped; the status stays Stopping until hasBeenStoppedEvent
    /// fires.
    /// </summary>
    public void StatusSwitchChanged(bool newValue)
    {
        if (newValue)
        {
            StartWorking(m_objectEditor);
            m_objectStatus = ObjectStatus.Open;
        }
        else
        {
            if (m_objectEditor.IsStopped())
            {
                m_objectStatus = ObjectStatus.Stopped;
            }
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
    /// The command runs only when CheckCommand allows it. A blocked command is dropped silently and
    /// the returned blocker is ignored.
    /// </summary>
    private void ChangeStateOfObject(ObjectEditor editor, bool stop)
    {
        ICommand command = new ChangeBuildingStateCommand(editor.entity.entityId, 
            stop ? ChangeBuildingStateCommand.State.Stop : ChangeBuildingStateCommand.State.Start);
        var commandManager = DependencyResolver.Get<CommandManager>();
        
        if (commandManager.CheckCommand(command, out CommandBlocker blocker))
        {        
            commandManager.ExecuteCommand(command);
        }
    }

    /// <summary>
    /// Every button is reset to non-interactable first, then only the current status re-enables
    /// some. The switch is locked only for an IStoppableObject that is not removable. The upgrade
    /// button is visible whenever the settings name an upgradeId, but is clickable only when
    /// stopped and GetFirstAvailableUpgrade finds one.
    /// </summary>
    private void UpdateStatusControls()
    {
        m_statusSwitch.interactable = !(m_actor is IStoppableObject obj) || obj.Removable();
        m_deleteButton.interactable = false;
        m_moveButton.interactable = false;
        m_upgradeButton.interactable = false;
        m_upgradeButton.gameObject.SetActive(HasUpgrade());
        switch (m_objectStatus)
        {
            case ObjectStatus.Open:
                // The on or off sound plays on every refresh, including the first one made by
                // InitWithObjectEditor.
                SoundManager.mainAudio.PlaySound("Play_On");
                m_statusSwitch.isOn = true;
                break;
            case ObjectStatus.Stopped:
                SoundManager.mainAudio.PlaySound("Play_Off");
                m_deleteButton.interactable = true;
                m_moveButton.interactable = true;
                m_upgradeButton.interactable = IsUpgradeAvailable();
                m_statusSwitch.isOn = false;
                break;
            case ObjectStatus.Stopping:
                m_statusSwitch.isOn = false;
                break;
            default:
                break;
        }
    }

    /// <summary>
    /// Returns false when the settings id has no settings entry or the entry's upgradeId is null or
    /// empty.
    /// </summary>
    private bool HasUpgrade()
    {
        if (!DependencyResolver.Get<ConstructionManager>()
                .buildingSettings.TryGetValue(m_objectEditor.entity.settingsId, out var commonSettings))
        {
            return false;
        }

        return !string.IsNullOrEmpty(commonSettings.upgradeId);
    }

    private bool IsUpgradeAvailable()
    {
        var buildingId = DependencyResolver.Get<ConstructionManager>()
            .GetFirstAvailableUpgrade(m_objectEditor.entity.settingsId);
        return buildingId != null;
    }

    /// <summary>
    /// Closes any open rename dialog and never refuses the close.
    /// </summary>
    public bool TryClose()
    {
        if (m_renameObjectDialogWindow != null)
        {
            m_renameObjectDialogWindow.Close();
        }
        
        return true;
    }
    
    public void LocateObject()
    {
        SoundManager.mainAudio.PlaySound("Play_CameraPan");
        DependencyResolver.Get<SHCamera>()
            .GoTo(m_objectEditor.gameObject.transform.position);
    }

    public void RenameObject()
    {
        SoundManager.mainAudio.PlaySound("Play_On");
        ShowRenameDialog();
    }
    
    /// <summary>
    /// The rename button stays disabled until HasBeenClosed runs, so only one dialog can exist at a
    /// time.
    /// </summary>
    private void ShowRenameDialog()
    {
        m_renameButton.interactable = false;
        
        m_renameObjectDialogWindow =
            Instantiate(m_renameObjectDialogWindowPrefab, transform);
        
        var building = m_objectEditor.gameObject.GetComponent<Actor>();
        m_renameObjectDialogWindow.Setup(building.entity.name);
        m_renameObjectDialogWindow.hasBeenRenamed += HasBeenRenamed;
        m_renameObjectDialogWindow.hasBeenClosed += HasBeenClosed;
        
        // The name is accepted only when no AirfieldBuilding already has exactly that name; the
        // Unity object null test turns a found building into false.
        m_renameObjectDialogWindow.onValidate += delegate (string newName)
        {
            return !DependencyResolver.Get<AirfieldBuildingsManager>().GetAllOfTypeAirfieldBuildings(typeof(AirfieldBuilding)).Find(x => x.entity.name == newName);
        };
    }

    private void HasBeenRenamed(string newName)
    {
        m_windowHeaderCaption.text = newName;
        var building = m_objectEditor.gameObject.GetComponent<Actor>();
        building.entity.name = newName;
    }

    /// <summary>
    /// Handlers are removed before Close. Close raises hasBeenClosed again, and the removal keeps
    /// this method from running a second time.
    /// </summary>
    private void HasBeenClosed()
    {
        m_renameButton.interactable = true;
        m_renameObjectDialogWindow.hasBeenRenamed -= HasBeenRenamed;
        m_renameObjectDialogWindow.hasBeenClosed -= HasBeenClosed;
        m_renameObjectDialogWindow.Close();
        m_renameObjectDialogWindow = null;
    }
        
    void OnDestroy()
    {
        m_objectEditor.hasBeenStoppedEvent -= TerminalObjectHasBeenStopped;
    }

    /// <summary>
    /// Takes either an ObjectEditorLink, using its objectEditor, or an ObjectEditor directly.
    /// m_actor is set before InitWithObjectEditor because UpdateStatusControls reads it. Always
    /// reports true.
    /// </summary>
    public bool ShowInfoFor(IClickableObject obj)
    {
        m_actor = null;
        var objLink = obj as ObjectEditorLink;
        var editor = (objLink == null) ? obj as ObjectEditor : objLink.objectEditor;
        m_actor = editor.gameObject.GetComponent<ObjectWindow.IContentLayoutProvider>();
        InitWithObjectEditor(editor);
        return true;
    }
}

/// <summary>
/// Holds a sprite for a window header; nothing in this class reads it.
/// </summary>
public class ObjectWindowHeaderSpriteProvider : MonoBehaviour
{
    public Sprite headerSprite;
}
