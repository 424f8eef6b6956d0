/*
 * Lets the player configure one contract from a chosen supplier and sign it. NewContractWindow
 * passes the supplier in through UpdateView. That method marks each contract-type button as
 * available, locked or hidden, picks an active type, and calls UpdateContract. UpdateContract
 * loads that type's latest contract into resourceContract and positions both sliders. The slider
 * callbacks then write amount and delivery time back into resourceContract and refresh the price,
 * workflow and fee labels. ShowWithJobType must run before the object is enabled, because OnEnable
 * loads contract data for m_jobType. Sign turns the current resourceContract values into a
 * SignContractCommand.
 */
using System;
using System.Collections.Generic;
using DrateLix.Commands;
using DrateLix.Game.Buildings;
using UI;
using UnityEngine;
using UnityEngine.UI;
using DrateLix.Utilities;
using TMPro;

namespace SuppliesManagement
{
    public class ContractNegotiationView : MonoBehaviour
	{
		[SerializeField] private List<ContractTypeButton> m_contractTypeButtons;
		[SerializeField] private TMP_Text m_cost;
		[SerializeField] private TMP_Text m_amount;
		[SerializeField] private Slider m_slider;
		[SerializeField] private TMP_Text m_workflowCost;

		[SerializeField] private TMP_Text m_deliveryTime;
		[SerializeField] private Slider m_deliveryTimeSlider;

		[SerializeField] private TMP_Text m_cancellationFee;

		[SerializeField] private GameObject m_instantDeliveryTip;

		private GlobalSettingsManager m_globalSettingsManager;
		private ResourceContractManager.Data resourceContractData;
		private SupplierItem m_supplierItem;
		private ContractType m_activeContractType;
		private ResourceContract resourceContract;
		private FinanceManager m_financeManager;
		private LockManager m_lockManager;
		private JobType m_jobType;

		[SerializeField] private Button m_signButton;
		[SerializeField] private ButtonTooltipDescription m_signButtonToolTip;

		private Dictionary<ContractType, ContractTypeButton> m_buttons = new Dictionary<ContractType, ContractTypeButton>();
		private float m_currentSliderValue;
		
		private float m_deliveryTimeCurrentSliderValue;
		
		/// <summary>
		/// Bit flags: HasContract means the supplier offers the type, Researched means the lock
		/// manager has unlocked it. Available is both bits together (value 3).
		/// </summary>
		private enum ContractAvailabilityStatus
		{
			Unknown = 0,
			HasContract = 1 << 0,
			Researched = 1 << 1,
			Available = HasContract | Researched
		}

		/// <summary>
		/// Only stores the job type; OnEnable and the refresh methods read it later, so call this
		/// before enabling the view.
		/// </summary>
		public void ShowWithJobType(JobType jobType)
		{
			m_jobType = jobType;
		}

		/// <summary>
		/// The delivery slider works in fractions of a day. The step is one interval's minutes
		/// divided by Day.MinutesInADay.
		/// </summary>
		public void SetupDeliveryIntervalType(DeliveryIntervalType deliveryIntervalType)
		{
			float step = 15;
			switch (deliveryIntervalType)
			{
				case DeliveryIntervalType.Interval15:
					step = 15;
					break;
				case DeliveryIntervalType.System:
					// The System step is half a time slot's length: MinutesInADay divided by twice
					// the slot count, so with 4 slots a day is cut into 8 steps.
					step = Day.MinutesInADay / (DependencyResolver.Get<OperationalManager>(true).timeSlotSettings.Count * 2);
					break;
				default:
			        throw new ArgumentOutOfRangeException("deliveryIntervalType", deliveryIntervalType, null);
			}
			// Converts minutes to a day fraction, the unit that UpdateDeliveryTime feeds into
			// TimeSpan.FromDays.
			m_deliveryTimeSlider.step = step / Day.MinutesInADay;
		}

		private void Awake()
		{
			m_financeManager = DependencyResolver.Get<FinanceManager>(true);
			m_lockManager = DependencyResolver.Get<LockManager>(true);
			m_globalSettingsManager = DependencyResolver.Get<GlobalSettingsManager>(true);
			// Assignment, not +=, so these callbacks replace any handler already on the sliders.
			m_slider.onValueChanged = OnValueChanged;
			m_deliveryTimeSlider.onValueChanged = OnValueChangedDeliveryTime;
			foreach (ContractTypeButton button in m_contractTypeButtons)
			{
				// Dictionary.Add throws if two buttons share a contract type, so each type may
				// appear on one button only.
				m_buttons.Add(button.m_contractType, button);
			}
		}

		private void OnEnable()
		{
			// Reloaded on every enable so prices reflect the current job type's data.
			resourceContractData = DependencyResolver.Get<ResourceContractManager>(true).GetData(m_jobType);
			// Does nothing until UpdateContract has set resourceContract, so the first enable
			// leaves the button as it is.
			UpdateSignButton();
			// Re-shows the last supplier when the view is reopened; it is null until UpdateView
			// first runs.
			if (m_supplierItem != null)
			{
				UpdateView(m_supplierItem);
			}
			SoundManager.mainAudio.PlaySound("Play_Small_Switch");
		}

		private void OnDisable()
		{
			DependencyResolver.Get<UIController>(true).HideToolTip();
		}

		private void UpdateSignButton()
		{
			if (resourceContract != null)
			{
				// Strict comparison: a cost equal to the free workflow still counts as not enough.
				bool enoughWorkflowPoints = resourceContract.settings.workflowCost < m_financeManager.freeWorkflow;
				string noWorkflowPointsStr = LocalizationManager.GetLocalized("NOT_ENOUGH_WORKFLOW_POINTS_TEXT");

                string noRoadSystemAvailable = LocalizationManager.GetLocalized("NO_EXTERNAL_CONNECTION_IS_AVAILABLE_TEXT");

				bool roadSystemAvailable = DependencyResolver.Get<ExternalRoadsLoader>(true).IsSupplyAvailableForJobType(m_jobType);

                string noStorageAvailable = LocalizationManager.GetLocalized("NO_RESOURCE_STORAGE_IS_AVAILABLE_TEXT");

                bool storageAvailable = DependencyResolver.Get<ResourceStorageManager>(true).GetStorageData(this.m_jobType).sharedCapacity > 0;

				// Collects up to three localized reasons, joined by the localized "and" word, e.g.
				// "not enough points and no storage".
				string hintStr = string.Empty;

				if (!enoughWorkflowPoints)
				{
					hintStr += noWorkflowPointsStr;
				}
				if (!roadSystemAvailable)
				{
					if (!string.IsNullOrEmpty(hintStr))
                    {
                        hintStr += LocalizationManager.GetLocalized("AND_JOIN_WORD_STRING");
                    }
                    hintStr += noRoadSystemAvailable;
				}
				if (!storageAvailable)
				{
					if (!string.IsNullOrEmpty(hintStr))
                    {
                        hintStr += LocalizationManager.GetLocalized("AND_JOIN_WORD_STRING");
                    }
					hintStr += noStorageAvailable;
				}
				// Overrides the interactable value UpdateContract set just before calling this.
				m_signButton.interactable = enoughWorkflowPoints && (roadSystemAvailable && storageAvailable);
				// Capitalises only the first character of the joined hint; an empty hint is kept
				// as is, which avoids indexing an empty string.
				m_signButtonToolTip.disabledDescription = string.IsNullOrEmpty(hintStr) ? hintStr : char.ToUpper(hintStr[0]) + hintStr.Substring(1);
			}
		}

		private void OnValueChanged(float value)
		{
			m_currentSliderValue = value;
			UpdateValues();
		}

		private void OnValueChangedDeliveryTime(float value)
		{
			m_deliveryTimeCurrentSliderValue = value;
			UpdateDeliveryTime();
		}

		public void OnRightArrow()
		{
			m_slider.Right();
		}

		public void OnLeftArrow()
		{
			m_slider.Left();
		}
		
		public void OnRightArrowDeliveryTime()
		{
			m_deliveryTimeSlider.Right();
		}

		public void OnLeftArrowDeliveryTime()
		{
			m_deliveryTimeSlider.Left();
		}

		private void UpdateDeliveryTime()
		{
			// A slider value of 1 (a full day) wraps to 0, i.e. midnight; 0.5 becomes 12:00.
			float time = m_deliveryTimeCurrentSliderValue >= 1 ? 0 : m_deliveryTimeCurrentSliderValue;
			resourceContract.deliveryTime = TimeSpan.FromDays(time);
			// The delivery time as whole minutes since midnight, e.g. 0.5 day gives 720, selects
			// the localized time zone label.
			string timeZone = DependencyResolver.Get<OperationalManager>(true).GetTimeZoneLocalized((int)resourceContract.deliveryTime.TotalMinutes);
			m_deliveryTime.text = String.Format(LocalizationManager.GetLocalized("CONTRACT_DELIVERY_TIME_STRING"),  
				timeZone, resourceContract.deliveryTime.Hours, resourceContract.deliveryTime.Minutes);
		}
		private void UpdateValues()
		{
			// Maps the 0..1 slider onto the contract range: min 100, max 500 and slider 0.25 give
			// 200. The amount label truncates it to an int.
			resourceContract.amount = Mathf.Lerp(resourceContract.settings.amountMin, resourceContract.settings.amountMax, m_currentSliderValue);
			// Must follow the amount update, because the price is computed from the contract's
			// current amount.
			float price =  resourceContractData.GetPrice(resourceContract);
			m_amount.text = ((int)resourceContract.amount).ToString() + m_globalSettingsManager.GetMeasurementUnitForJobType(m_jobType);
			m_cost.text = StringFormatHelper.ConvertToMoneyFormat(price, out var color);
			m_cost.color = color;
			m_workflowCost.text = resourceContract.settings.workflowCost.ToString();
			// The fee gets a literal dollar sign instead of going through the money formatter used
			// for the price.
			m_cancellationFee.text = "$" + resourceContract.settings.cancellationFee.ToString();
		}

		/// <summary>
		/// Button handler: highlights only the clicked button, then loads the contract for its
		/// type.
		/// </summary>
		public void ShowContract(ContractTypeButton button)
		{
			m_activeContractType = button.m_contractType;
			foreach (KeyValuePair<ContractType, ContractTypeButton> valuePair in m_buttons)
			{
				if (valuePair.Value == button)
				{
					valuePair.Value.Select();
					continue;
				}
				valuePair.Value.Deselect();
			}
			UpdateContract();
		}

		public void UpdateView(SupplierItem supplierItem)
		{
			m_supplierItem = supplierItem;
			string resourceId = ResourceContractManager.GetResourceId(m_jobType);
			// If the previously active type is not fully available from this supplier, clear it so
			// the loop below adopts the first available button in dictionary order.
			if ((IsAvailable(supplierItem, m_activeContractType, resourceId) & ContractAvailabilityStatus.Available) != ContractAvailabilityStatus.Available)
			{
				m_activeContractType = ContractType.Unknown;
			}
			foreach (KeyValuePair<ContractType, ContractTypeButton> valuePair in m_buttons)
			{
				ContractType key = valuePair.Key;
				ContractAvailabilityStatus availabilityStatus = IsAvailable(supplierItem, key, resourceId);
				bool isAvailable = availabilityStatus == ContractAvailabilityStatus.Available;
				valuePair.Value.SetInteractable(isAvailable);
				valuePair.Value.Deselect();
				String hint = String.Empty;
				if ((availabilityStatus & ContractAvailabilityStatus.HasContract) == 0)
				{
					hint = String.Format(LocalizationManager.GetLocalized("SUPPLIER_DOES_NOT_PROVIDE_SUCH_TYPE_OF_CONTRACT_ERROR"),
						ResourceContractManager.GetDisplayResourceString(m_jobType));
				}
				else if ((availabilityStatus & ContractAvailabilityStatus.Researched) == 0)
				{
					hint = LocalizationManager.GetLocalized("TO_SIGN_SUCH_TYPE_OF_CONTRACT_YOU_HAVE_TO_RESEARCH_IT_AT_FIRST_ERROR");
				}
				// Types the supplier lacks are hidden. Offered but unresearched types stay
				// visible, locked, with the research hint.
				valuePair.Value.gameObject.SetActive((availabilityStatus & ContractAvailabilityStatus.HasContract) != 0);
				valuePair.Value.hintDescription = isAvailable ? "" : hint;
				// Non-short-circuit & on two bools gives the same result as &&; only the first
				// available key is taken.
				if (m_activeContractType == ContractType.Unknown & isAvailable)
				{
					m_activeContractType = key;
				}
			}
			// The same test as IsAvailable returning Available. If it fails, the first
			// interactable button is highlighted; if none is interactable, nothing is highlighted.
			if (supplierItem.contracts.ContainsKey(m_activeContractType) && m_lockManager.IsItemAvailable(resourceId + "Contracts", m_activeContractType.ToString()))
			{
				m_buttons[m_activeContractType].Select();
			}
			else
			{
				foreach (KeyValuePair<ContractType, ContractTypeButton> valuePair2 in m_buttons)
				{
					if (!valuePair2.Value.IsInteractable())
					{
						continue;
					}
					valuePair2.Value.Select();
					break;
				}
			}
			UpdateContract();
		}

		/// <summary>
		/// Returns the flag combination, so callers can tell a missing contract from a missing
		/// research unlock.
		/// </summary>
		private ContractAvailabilityStatus IsAvailable(SupplierItem supplierItem, ContractType contractType, string resourceId)
		{
			bool hasContract = supplierItem.contracts.ContainsKey(contractType);
			bool researched = m_lockManager.IsItemAvailable(resourceId + "Contracts", contractType.ToString());
			ContractAvailabilityStatus availabilityStatus = ContractAvailabilityStatus.Unknown;
			if (hasContract)
			{
				availabilityStatus |= ContractAvailabilityStatus.HasContract;
			}
			if (researched)
			{
				availabilityStatus |= ContractAvailabilityStatus.Researched;
			}
			return availabilityStatus;
		}

		private void UpdateContract()
		{
			// TryGetValue leaves resourceContracts null when the supplier has no entry for the
			// active type.
			m_supplierItem.contracts.TryGetValue(m_activeContractType ,out var resourceContracts);
			ResourceContract contract = ResourceContractManager.GetLatestContractAvailable(resourceContracts);
			// With no contract the method returns early, so resourceContract and the sliders keep
			// their previous values.
			m_signButton.interactable = contract != null;
			if (contract == null)
			{
				return;
			}
			resourceContract = contract;
			// Converts the unit step into slider units: step 50 with range 100..500 gives 50/400 =
			// 0.125. The float cast prevents integer division.
			m_slider.step = (float)contract.settings.step / (contract.settings.amountMax - contract.settings.amountMin);
			// SetValue fires OnValueChanged, which re-derives amount from the clamped 0..1 value.
			// An amount outside the range therefore snaps to its bound.
			m_slider.SetValue(Mathf.InverseLerp(contract.settings.amountMin, contract.settings.amountMax, contract.amount));
			UpdateValues();
			// Also fires the delivery callback, which writes deliveryTime back (a full day wraps
			// to 0).
			m_deliveryTimeSlider.SetValue((float)resourceContract.deliveryTime.TotalDays);
			// Instant contracts hide the delivery time slider and show the instant delivery tip
			// instead.
			m_deliveryTimeSlider.transform.gameObject.SetActive(!m_activeContractType.Equals(ContractType.Instant));
			m_instantDeliveryTip.SetActive(m_activeContractType.Equals(ContractType.Instant));
			UpdateSignButton();
		}

		public void Sign()
		{
			SoundManager.mainAudio.PlaySound("Play_UI_Scribble");
			CommandManager commandManager = DependencyResolver.Get<CommandManager>(true);
			// Sends the amount and delivery time as the sliders left them. A command rejected by
			// CheckCommand is dropped silently, but the sound has already played.
			ICommand command = new SignContractCommand(resourceContract.settingsId, resourceContract.amount, resourceContract.deliveryTime, m_jobType);
			CommandBlocker dependencyResolverCommandBlockerCommandBlockerKey;
			if (!commandManager.CheckCommand(command, out dependencyResolverCommandBlockerCommandBlockerKey))
			{
				return;
			}
			commandManager.ExecuteCommand(command);
		}
	}
}
