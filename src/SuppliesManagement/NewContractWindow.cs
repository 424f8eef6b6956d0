/*
 * Lists the suppliers for one job type in a virtualised scroll list and forwards the chosen
 * supplier to the negotiation view. On enable it reloads the contract data for m_jobType and sets
 * the item count. It then fills the visible rows through DataProvider. The first row filled while
 * nothing is selected becomes the selection.
 */
using System.Collections.Generic;
using DrateLix.Attributes;
using DrateLix.Utilities;
using UnityEngine;
using UnityEngine.UI;

namespace SuppliesManagement
{
    public class NewContractWindow : MonoBehaviour
	{
		[SerializeField] private SupplierItem m_contractItemPrefab;
		[SerializeField] private ScrollRect m_contractScrollRect;
		[SerializeField] private Button m_newContractButton;
		[SerializeField] private ContractNegotiationView m_negotiationView;

		private SmartScrollList<SupplierItem> m_scrollHelper;
		private Dictionary<string, ResourceContractSettings> m_contractSettings;
		private ResourceContractManager.Data resourceContractData;
		private JobType m_jobType;

		private SupplierItem m_active;

		public void ShowWithJobType(JobType jobType)
		{
			m_jobType = jobType;
		}
		
		private void Awake()
		{
			// DataProvider is called with an index and an item to fill, vertical layout, no
			// spacing.
			m_scrollHelper = new SmartScrollList<SupplierItem>(m_contractScrollRect, m_contractItemPrefab, DataProvider, SmartScrollList<SupplierItem>.Setup.Vertical, 0f);
		}

		private void OnEnable()
		{
			SoundManager.mainAudio.PlaySound("Play_WindowOpen");
			resourceContractData = DependencyResolver.Get<ResourceContractManager>(true).GetData(m_jobType);
			// The row count is the grouped contracts count, so each row is one group from
			// resourceContractData.
			m_scrollHelper.SetCount(resourceContractData.GetGroupedContractsCount());
			m_scrollHelper.UpdateVisibleItems();
		}

		private void DataProvider(int index, SupplierItem item)
		{
			item.UpdateView(resourceContractData.Get(index));
			// Reassigned on every fill, so any item filled gets the selection callback.
			item.selected = Selected;
			// m_active stays set across disable and enable, so after the first selection rows are
			// no longer auto-selected.
			if (m_active == null)
			{
				Selected(item);
			}
		}

		/// <summary>
		/// Clears the previous highlight before setting the new one; only one row is active at a
		/// time.
		/// </summary>
		private void Selected(SupplierItem supplierItem)
		{
			if (m_active != null)
			{
				m_active.SetActive(false);
			}
			m_active = supplierItem;
			m_active.SetActive(true);
			m_negotiationView.UpdateView(supplierItem);
		}

		public void Close()
		{
			SoundManager.mainAudio.PlaySound("Play_WindowClose");
			// Re-enables the new contract button, then hides the window.
			m_newContractButton.interactable = true;
			this.gameObject.SetActive(false);
		}
	}
}
