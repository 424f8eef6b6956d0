/*
 * Lists one job type's signed contracts in a SmartScrollList, with their count, total amount and
 * total price shown as whole numbers. Awake builds the scroll list. ShowWithJobType must then run
 * before OnEnable, which fetches the contract data, subscribes to changes and refreshes
 * everything. Changes to instant contracts are ignored. Selection is shared with DayProgressPanel:
 * the flag tells each side whether to act itself or forward the call, and a highlighted row is one
 * whose contract equals m_selectedContract.
 */
using System.Linq;
using DrateLix.Time;
using DrateLix.Utilities;
using UnityEngine;
using UnityEngine.UI;
using System;
using DrateLix;

namespace SuppliesManagement
{
    public class SupplyContractsView : MonoBehaviour
    {
        [SerializeField]
        private TMPro.TMP_Text                  numberOfContracts;
        [SerializeField]
        private TMPro.TMP_Text                  amountIfDailySupply;
        [SerializeField]
        private TMPro.TMP_Text                  dailySupplyCost;
        [SerializeField]
        private ContractItemView                m_contractItemPrefab;
        [SerializeField]
        private ScrollRect                      m_contractScrollRect;
        [SerializeField]
        private TMPro.TMP_Text                  m_noSignedContracts;
        private SmartScrollList<ContractItemView>                   m_scrollHelper;
        private ResourceContractManager.Data                                    resourceContractData;
        [SerializeField]
        private DayProgressPanel                m_progressPanel;
        private ResourceContract                m_selectedContract;
        private JobType                         m_jobType;

        public void ShowWithJobType(JobType jobType)
        {
            this.m_jobType = jobType;
        }
        
        protected void Awake()
        {
            // The list asks DataProvider to fill each visible row by index.
            m_scrollHelper = new SmartScrollList<ContractItemView>
                (m_contractScrollRect, m_contractItemPrefab, DataProvider, SmartScrollList<ContractItemView>.Setup.Vertical);
        }

        protected void OnEnable()
        {
            resourceContractData = DependencyResolver.Get<ResourceContractManager>().GetData(m_jobType);
            resourceContractData.contractHasBeenChanged += ContractHasBeenChanged;
            UpdateContracts();
        }
        
        protected void OnDisable()
        {
            resourceContractData.contractHasBeenChanged -= ContractHasBeenChanged;
        }

        private void ContractHasBeenChanged(ResourceContract resourceContract, ContractChangeType changeType)
        {
            if (resourceContract.settings.type == ContractType.Instant)
            {
                return;
            }
            UpdateContracts();
        }

        private void UpdateContracts()
        {
            // The count is set before the visible rows are redrawn, so DataProvider never indexes
            // past the list.
            m_scrollHelper.SetCount(resourceContractData.signedContracts.Count);
            m_scrollHelper.UpdateVisibleItems();
            m_noSignedContracts.gameObject.SetActive(resourceContractData.signedContracts.Count == 0);
            numberOfContracts.text = resourceContractData.signedContracts.Count.ToString();
            float amount = 0;
            float cost   = 0;
            foreach (ResourceContract resourceContract in resourceContractData.signedContracts)
            {
                amount += resourceContract.amount;
                // The price comes from the contract data's GetPrice.
                cost   += resourceContractData.GetPrice(resourceContract);
            }
            // The casts truncate, e.g. 12.9 shows as 12.
            amountIfDailySupply.text = ((int) amount).ToString();
            dailySupplyCost.text     = ((int) cost).ToString();
        }

        private void DataProvider(int index, ContractItemView item)
        {
            item.UpdateView(m_jobType, resourceContractData.signedContracts[index], this, m_selectedContract == resourceContractData.signedContracts[index]);
        }

        /// <summary>
        /// true forwards the highlight to the progress panel's marker; false stores the selection
        /// and redraws the rows.
        /// </summary>
        public void SelectContract(ResourceContract resourceContract, bool onProgressPanel)
        {
            if (onProgressPanel)
            {
                m_progressPanel.SelectContract(resourceContract, true);
            }
            else
            {
                m_selectedContract = resourceContract;
                m_scrollHelper.UpdateVisibleItems();            
            }
        }

        public void DeselectContract(ResourceContract resourceContract, bool onProgressPanel)
        {
            if (onProgressPanel)
            {
                m_progressPanel.DeselectContract(resourceContract, true);
            }
            else
            {
                // Clears the selection whichever contract is passed.
                m_selectedContract = null;
                m_scrollHelper.UpdateVisibleItems();            
            }
        }
    }
}
