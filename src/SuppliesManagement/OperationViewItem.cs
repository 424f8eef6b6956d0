/*
 * One facility row: icon, name, start/stop switch with status, working and busy slot counts, daily
 * maintenance cost, boost state and the ramps linked to the facility. The public UpdateView binds
 * the row to a facility and to the ObjectEditor found on its tracking icon group, moving the
 * start, stop and begin-stopping handlers from any earlier editor to the new one, then redraws
 * everything. Status changes arrive both through those editor events and through the toggle;
 * start, stop and boost go through the command manager, and the goto button pans the camera to the
 * building.
 */
using System;
using DrateLix;
using DrateLix.Utilities;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SuppliesManagement
{
    public class OperationViewItem : MonoBehaviour, IScrollItem
    {
        #region Variables (PRIVATE)
        
        [SerializeField] private Image m_objectIcon;
        [SerializeField] private Image m_statusImage;
        [SerializeField] private TMP_Text m_statusLabel;
        [SerializeField] private SpriteListObject m_statusTextures;
        [SerializeField] private Toggle m_statusSwitch;
        [SerializeField] private TMP_Text m_facilityName;
        [SerializeField] private TMP_Text m_boostStatus;
        [SerializeField] private PushButton m_boostDot;
        [SerializeField] private Button m_boostButton;
        [SerializeField] private Button m_gotoButton;

        [Header("Service slots")]
        [SerializeField] private TMP_Text m_slots;
        [SerializeField] private TMP_Text m_occuppiedSlots;

        [Header("ConnectedRamps")]
        [SerializeField] private OperationConnectedRampsView m_connectedRampsView;
        [Header("Daily cost")]
        [SerializeField] private TMP_Text m_dailyCostPrice;
        [SerializeField] private TMP_Text m_dailyCostWorkflow;
        
        /// <summary>
        /// Source of the status, name and icon; null when the facility has no ObjectEditorLink, in
        /// which case most methods return early.
        /// </summary>
        private ObjectEditor m_objectEditor;
        /// <summary>
        /// Used as an index into both m_statusTextures and objectStatusNames, so the code relies on
        /// both being in the ObjectStatus order.
        /// </summary>
        private ObjectStatus m_objectStatus;
        private DrateLix.Game.Staff.ILoadFacility_New m_facility;
        private JobType m_jobType;
        private ConstructionManager m_constructionManager;

        #endregion
        
        #region Unity methods
        
        private void Awake()
        {
            m_statusSwitch.onValueChanged.AddListener(StatusSwitchChanged);
            m_gotoButton.onClick.AddListener(LocateObject);
            m_constructionManager = DependencyResolver.Get<ConstructionManager>();
        }

        private void OnDestroy()
        {
            // Drops the handlers added in UpdateView so the editor no longer calls into this
            // destroyed row.
            if (m_objectEditor != null)
            {
                m_objectEditor.hasBeenStartedEvent -= ObjectStatusHasBeenChanged;
                m_objectEditor.hasBeenStoppedEvent -= ObjectStatusHasBeenChanged;
                m_objectEditor.beginStoppingEvent -= ObjectStatusHasBeenChanged;
                
            }
        }

        #endregion
        
        #region Methods

        public void UpdateView(DrateLix.Game.Staff.ILoadFacility_New facility, JobType jobType)
        {
            // A row can be rebound to another facility, so the previous editor's handlers come off
            // first; otherwise the row would still react to that editor's status changes.
            if (m_objectEditor != null)
            {
                m_objectEditor.hasBeenStartedEvent -= ObjectStatusHasBeenChanged;
                m_objectEditor.hasBeenStoppedEvent -= ObjectStatusHasBeenChanged;
                m_objectEditor.beginStoppingEvent -= ObjectStatusHasBeenChanged;
            }
            
            ObjectEditorLink editorLink = facility.trackingIconGroup.GetComponent<ObjectEditorLink>();
            if (editorLink != null)
            {
                m_objectEditor = editorLink.objectEditor;
                m_objectEditor.hasBeenStartedEvent += ObjectStatusHasBeenChanged;
                m_objectEditor.hasBeenStoppedEvent += ObjectStatusHasBeenChanged;
                m_objectEditor.beginStoppingEvent += ObjectStatusHasBeenChanged;   
            }
            else
            {
                m_objectEditor = null;
            }

            m_facility = facility;
            m_jobType = jobType;
            UpdateView();
        }

        private void UpdateView()
        {
            // Without an editor nothing is redrawn, so the fields keep whatever the row showed
            // before.
            if (m_objectEditor == null) return;
            Sprite iconSprite = ObjectInfoPanelDataCreator.GetItemIcon(m_objectEditor.entity.settingsId);
            m_objectIcon.sprite = iconSprite;
            // Unity appends (Clone) to the names of instantiated objects; it is removed for
            // display.
            m_facilityName.text = m_objectEditor.gameObject.name.Replace("(Clone)", "");
            DetermineObjectStatus();
            UpdateStatusControls();
            
            m_slots.text = m_facility.workingSlotsCount.ToString();
            m_occuppiedSlots.text = m_facility.busySlotsCount.ToString();

            // When no building settings are found for the id, the cost text is left unchanged.
            if (m_constructionManager.buildingSettings.TryGetValue(m_objectEditor.entity.settingsId, out var buildingSettings))
            {
                m_dailyCostPrice.text = buildingSettings.maintenanceCost.ToString();
            }

            m_connectedRampsView.ShowFor(m_facility, m_jobType);
            
            UpdateBoostStatus();
        }

        private void UpdateStatusControls()
        {
            // The switch is usable for facilities that aren't IStoppableObject, and for those that
            // are only while Removable() returns true.
            m_statusSwitch.interactable = !(m_facility is IStoppableObject stoppable) || stoppable.Removable();
            
            Sprite sprite = m_statusTextures.m_items[(int)m_objectStatus].sprite;
            string statusString = LocalizationManager.objectStatusNames[(int) m_objectStatus];
            m_statusImage.sprite = sprite;
            m_statusLabel.text = statusString;

            // Stopping also shows the switch off. Setting Toggle.isOn to a different value fires
            // onValueChanged, so these assignments can call StatusSwitchChanged again.
            switch (m_objectStatus)
            {
                case ObjectStatus.Open:
                    m_statusSwitch.isOn = true;
                    break;
                
                case ObjectStatus.Stopped:
                    m_statusSwitch.isOn = false;
                    break;
                
                case ObjectStatus.Stopping:
                    m_statusSwitch.isOn = false;
                    break;
            }
        }
        public void OnBoostButtonClicked()
        {
            FacilityWithSlots facility = m_facility as FacilityWithSlots;
            // Requests the opposite of the current boost state, then redraws at once from the
            // entity's flag.
            DrateLix.Commands.ICommand command = new DrateLix.Commands.BoostFacilityCommand(facility, !facility.entity.boostIsOn);
            DependencyResolver.Get<DrateLix.Commands.CommandManager>().CheckAndExecute(command);
            UpdateBoostStatus();
        }

        private void UpdateBoostStatus()
        {
            FacilityWithSlots facility = m_facility as FacilityWithSlots;
            FinanceManager fm = DependencyResolver.Get<FinanceManager>();
            LoadActor.BoostConfig config = facility.currentBoost;
            // The button works only when a boost config exists and its activation price is
            // affordable now; the label and dot show on only when a config exists and boostIsOn is
            // set.
            m_boostButton.interactable = config != null && fm.CanBuyItemWithCost(config.priceActivate);
            m_boostStatus.text = config != null && facility.entity.boostIsOn ? LocalizationManager.GetLocalized("BOOST_ON_TEXT") : LocalizationManager.GetLocalized("BOOST_OFF_TEXT");
            m_boostDot.pushed = config != null && facility.entity.boostIsOn;
        }

        private void DetermineObjectStatus()
        {
            if (m_objectEditor == null)
            {
                return;
            }
            // Stopped is checked before Stopping, so an editor reporting both counts as Stopped;
            // neither gives Open.
            m_objectStatus = m_objectEditor.IsStopped() ? ObjectStatus.Stopped : m_objectEditor.IsStopping() ? ObjectStatus.Stopping : ObjectStatus.Open;            
        }
        
        /// <summary>
        /// Shared handler for the start, stop and begin-stopping events; the argument is unused
        /// because the status is read back from m_objectEditor.
        /// </summary>
        private void ObjectStatusHasBeenChanged(IStoppableObject terminalObject)
        {
            DetermineObjectStatus();
            UpdateStatusControls();
        }
        
        public void StatusSwitchChanged(bool newValue)
        {
            if (m_objectEditor == null)
            {
                return;
            }
            
            // Turning on asks for a start command and shows Open right away; turning off asks for
            // a stop command only if the editor isn't stopped yet, showing Stopping meanwhile.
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

        private void ChangeStateOfObject(ObjectEditor editor, bool stop)
        {
            // stop selects Stop or Start for the entity id; the command runs only if CheckCommand
            // passes, with nothing shown otherwise.
            DrateLix.Commands.ICommand command = new DrateLix.Commands.ChangeBuildingStateCommand(editor.entity.entityId, stop ? DrateLix.Commands.ChangeBuildingStateCommand.State.Stop : DrateLix.Commands.ChangeBuildingStateCommand.State.Start);
            DrateLix.Commands.CommandManager commandManager = DependencyResolver.Get<DrateLix.Commands.CommandManager>();
            if(commandManager.CheckCommand(command, out var blocker))
            {
                commandManager.ExecuteCommand(command);
            }
        }

        public void OpenFacilityWindow()
        {
            if (m_objectEditor == null)
            {
                return;
            }
            DependencyResolver.Get<UIController>().windowManager.OpenObjectWindow(m_objectEditor);
        }

        
        public void LocateObject()
        {
            if (m_objectEditor == null)
            {
                return;
            }
            // Plays the pan sound and moves the camera to the building's position; the goto button
            // is wired to this in Awake.
            SoundManager.mainAudio.PlaySound("Play_CameraPan");
            DependencyResolver.Get<SHCamera>().GoTo(m_objectEditor.gameObject.transform.position);
        }
        
        #endregion

        public void WillBeHidden()
        {
        }
    }
}
