/*
 * Shows one signed supply contract as a row: supplier name and icon, delivered amount, price,
 * workflow cost and a countdown to its next delivery. UpdateView binds the row to a contract, a
 * job type and the owning list, and fills the fields that don't change. Update then recomputes the
 * countdown and the in-progress markers every frame from the per-job contract data. Hovering
 * reports the contract to the owner for selection, and the cancel button sends a cancel command
 * through the command manager.
 */
using System;
using DrateLix;
using DrateLix.Utilities;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SuppliesManagement
{
    public class ContractItemView : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IScrollItem
    {
        [SerializeField] private Image m_contractTypeIcon;
        [SerializeField] private Image m_supplierIcon;
        [SerializeField] private Image m_inProgressBg;
        [SerializeField] private Image m_inProgressIcon;
        [SerializeField] private Button m_cancelButton;
        [SerializeField] private ButtonTooltipDescription m_buttonTooltipDescription;
        [SerializeField] private TMP_Text m_companyName;
        [SerializeField] private TMP_Text m_deliveryAmount;
        [SerializeField] private TMP_Text m_price;
        [SerializeField] private TMP_Text m_timeLeft;
        [SerializeField] private TMP_Text m_workflowCost;
        [SerializeField] private SpriteListObject m_supplierIcons;
        [SerializeField] private SpriteListObject m_contractTypeIcons;
        [SerializeField] private SpriteListObject m_contractTypeHighlightIcons;
        
        /// <summary>
        /// Null until UpdateView runs; UpdateTimeLeft checks it, so an unbound row shows an empty
        /// countdown and no in-progress markers.
        /// </summary>
        private ResourceContract m_contract;
        private ResourceContractManager.Data m_resourceContractData;
        private SupplyContractsView m_owner;
        private JobType m_jobType;

        private void Awake()
        {
            m_cancelButton.onClick.AddListener(CancelContract);
        }

        public void CancelContract()
        {
            DrateLix.Commands.CommandManager commandManager = DependencyResolver.Get<DrateLix.Commands.CommandManager>();
            DrateLix.Commands.ICommand command = new CancelContractCommand(m_contract.id, m_jobType);
            // The command runs only if CheckCommand allows it; otherwise the click does nothing
            // and the blocker is not used.
            if(commandManager.CheckCommand(command, out var blocker))
            {
                commandManager.ExecuteCommand(command);
            }
        }

        public void UpdateView(JobType jobType, ResourceContract signedContract, SupplyContractsView owner, bool highlight)
        {
            m_jobType = jobType;
            // Per-job contract data, used here for the price and on every later frame for the next
            // delivery date.
            m_resourceContractData = DependencyResolver.Get<ResourceContractManager>().GetData(m_jobType);
            m_owner = owner;
            m_contract = signedContract;
            m_companyName.text = signedContract.settings.supplierName;
            m_deliveryAmount.text = signedContract.amount.ToString();
            Color color;
            m_price.text = StringFormatHelper.ConvertToMoneyFormat(m_resourceContractData.GetPrice(signedContract), out color);
            m_workflowCost.text = m_contract.settings.workflowCost.ToString();
            // highlight picks the highlight sprite list; both lists are looked up by the name of
            // the contract type's enum value.
            m_contractTypeIcon.sprite = !highlight ? m_contractTypeIcons.GetSpriteForName(m_contract.settings.type.ToString()) : m_contractTypeHighlightIcons.GetSpriteForName(m_contract.settings.type.ToString());
            m_supplierIcon.sprite = m_supplierIcons.GetSpriteForName(m_contract.settings.supplierName);
            UpdateTimeLeft();
        }

        private void UpdateTimeLeft()
        {
            string str = string.Empty;
            bool inProgress = false;
            if (m_contract != null)
            {
                // Null when there is no upcoming delivery, which leaves the text empty and the
                // in-progress markers hidden.
                ResourceContractManager.ActiveDeliveryInfo info = m_resourceContractData.GetNextDate(m_contract);
                if (info != null)
                {
                    TimeSpan timeSpan = info.deliveryTime - DrateLix.Time.TimeManager.Now;
                    // The hours are the whole total, not the hour component: 26 h 5 min left gives
                    // TotalHours 26.08, cast to 26, and Minutes 5.
                    str = string.Format(LocalizationManager.GetLocalized("DELIVERY_TIME_LEFT_STRING"),
                        (int) timeSpan.TotalHours, timeSpan.Minutes);
                    // Both bounds are strict, so at exactly the start or delivery time the row is
                    // not marked in progress.
                    inProgress = DrateLix.Time.TimeManager.Now > info.startTime &&
                                 DrateLix.Time.TimeManager.Now < info.deliveryTime;
                }
            }
            m_inProgressBg.gameObject.SetActive(inProgress);
            m_inProgressIcon.gameObject.SetActive(inProgress);
            // The cancel button's tooltip carries the warning only while a delivery is in
            // progress; the empty string clears it otherwise.
            m_buttonTooltipDescription.enabledDescription = inProgress ? LocalizationManager.GetLocalized("NEXT_DELIVERY_FOR_THE_CONTRACT_IS_ALREADY_IN_PROGRESS_AND_WONT_BE_CANCELLED_TOOLTIP") : String.Empty;
            
            m_timeLeft.text = str;
        }

        private void Update()
        {
            // Runs every frame so the countdown follows game time without rebinding the row.
            UpdateTimeLeft();
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            // Hover selects this row's contract in the owning list and leaving deselects it, with
            // the same flag passed both ways.
            m_owner.SelectContract(m_contract, true);
        }
        
        public void OnPointerExit(PointerEventData eventData)
        {
            m_owner.DeselectContract(m_contract, true);
        }

        public void WillBeHidden()
        {
        }
    }
}
