/*
 * Shows a facility's slots in a scroll list, plus a boost toggle with its price. ShowInfoForActor
 * resolves the facility and sizes the list. SubscribeForUpdate listens to SlotsUpdated and to the
 * ProgressChanged event of each busy slot's job part, so the list refreshes as jobs advance;
 * UnsubscribeFromUpdate removes the same handlers. Awake must run before ShowInfoForActor, which
 * must run before subscribing, because each uses state the previous one sets.
 */
using static LoadActor;
using DrateLix.Commands;
using DrateLix.Game.Staff;
using DrateLix.Utilities;
using UnityEngine;
using UnityEngine.UI;

public class DefaultFacilityContentLayout : MonoBehaviour, FacilityWindow.IFacilityInfoPanel
{
    public string headerTitle => m_headerTitle;

    public Sprite headerSprite => m_headerSprite;

    [SerializeField]
    private string m_headerTitle = "SLOTS";

    [SerializeField]
    private SlotInfoPanel m_slotPrefab;
    [SerializeField]
    private ScrollRect m_slotsListView;
    [SerializeField]
    private Button m_upgradeButton;
    [SerializeField]
    private TMPro.TMP_Text m_upgradeCost;
    [SerializeField]
    private TMPro.TMP_Text m_upgradeText;
    [SerializeField]
    private CanvasGroup m_upgradeGroup;
    [SerializeField]
    private PushButton m_pushButton;

    private SmartScrollList<SlotInfoPanel> m_scrollList;
    private FacilityWithSlots m_facility;

    [SerializeField]
    private Sprite m_headerSprite;

    private void Awake()
    {
        // UpdateSlotInfo is the per-row callback used whenever visible items are refreshed.
        m_scrollList = new SmartScrollList<SlotInfoPanel>(m_slotsListView, m_slotPrefab, UpdateSlotInfo);
        m_upgradeButton.onClick.AddListener(OnBoostButtonClicked);
    }

    public void ParentWindowActiveStatusChanged(bool active)
    {
    }

    private void OnBoostButtonClicked()
    {
        // Requests the opposite of the current boost state, so one button both turns the boost on
        // and off.
        ICommand command = new BoostFacilityCommand(m_facility, !m_facility.entity.boostIsOn);
        DependencyResolver.Get<CommandManager>().CheckAndExecute(command);
        UpdatePanel();
    }

    private void UpdatePanel()
    {
        m_scrollList.UpdateVisibleItems();
        ShowBoost(m_facility);
    }

    private void UpdateSlot(BaseSlot slot, int slotId, JobPart jobPart)
    {
        // A slot that has turned busy gets the progress handler; a freed slot has it removed,
        // keeping handlers only on active jobs.
        if (slot.busy)
            jobPart.ProgressChanged += ProgressChanged;
        else
        {
            jobPart.ProgressChanged -= ProgressChanged;
        }

        m_scrollList.UpdateVisibleItems();
    }

    private void ProgressChanged(JobPart obj)
    {
        m_scrollList.UpdateVisibleItems();
    }

    public void SetAppearProgress(float progress)
    {
        // Fades the boost controls in step with the window's appear animation, 0 hidden to 1
        // opaque.
        m_upgradeGroup.alpha = progress;
    }

    public void ShowInfoForActor(Actor actor, int facilityIndex)
    {
        m_facility = FacilitiesManager.GetFacility(actor, facilityIndex);
        
        int count = m_facility.slotsContainer.slotsCount;
        
        // Sets the row count before refreshing so every slot index has a row.
        m_scrollList.SetCount(count);
        m_scrollList.UpdateVisibleItems();
        UpdatePanel();
    }

    public void SubscribeForUpdate()
    {
        m_facility.SlotsUpdated += UpdateSlot;
        for (int i = 0; i < m_facility.slotsContainer.slotsCount; i++)
        {
            var slot = m_facility.slotsContainer.GetSlot(i);
            if (slot.busy)
                slot.jobPart.ProgressChanged += ProgressChanged;
        }
    }

    public void UnsubscribeFromUpdate()
    {
        m_facility.SlotsUpdated -= UpdateSlot;
        for (int i = 0; i < m_facility.slotsContainer.slotsCount; i++)
        {
            var slot = m_facility.slotsContainer.GetSlot(i);
            if (slot.busy)
                slot.jobPart.ProgressChanged -= ProgressChanged;
        }
    }

    private void ShowBoost(FacilityWithSlots facility)
    {
        var fm = DependencyResolver.Get<FinanceManager>();

        var boost = facility.currentBoost;
        if (boost != null)
        {
            // With activation 0 and hourly 5 the text is "$5/h"; with hourly 0 and activation 20
            // it is "$20".
            if (boost.priceActivate == 0)
            {
                m_upgradeCost.text = $"${boost.pricePerHour}/h";
            }
            else if (boost.pricePerHour == 0)
            {
                m_upgradeCost.text = $"${boost.priceActivate}";
            }
            else
            {

                // When both prices apply, the activation price is shown only while the boost is
                // off, e.g. "$20 + $5/h", then "$5/h" once on.
                if (!facility.entity.boostIsOn)
                    m_upgradeCost.text = $"${boost.priceActivate} + ${boost.pricePerHour}/h";
                else
                    m_upgradeCost.text = $"${boost.pricePerHour}/h";
            }

            m_pushButton.pushed = facility.entity.boostIsOn;

            // A giveIntervalBoost of 0.5 yields "Boost x50% (Off)".
            m_upgradeText.text = $"{"Boost"} x{boost.settings.giveIntervalBoost * 100:0.##}% {(facility.entity.boostIsOn ? "(On)" : "(Off)")}";
            // Turning the boost off is always allowed; turning it on needs the activation price to
            // be affordable.
            m_upgradeButton.interactable = facility.entity.boostIsOn || fm.CanBuyItemWithCost(boost.priceActivate);
            m_upgradeButton.gameObject.SetActive(true);
        }
        else
        {
            m_upgradeButton.gameObject.SetActive(false);
        }
    }

    private void UpdateSlotInfo(int i, SlotInfoPanel infoPanel)
    {
        // Row index i is also the slot index in the container.
        infoPanel.ShowSlot(i, m_facility.slotsContainer.GetSlot(i));
    }
}
