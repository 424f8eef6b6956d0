/*
 * Summarises one resource job type: it shows the counts of linked facilities, their working slots
 * and the storages. A master toggle starts or stops every counted facility. ShowWithJobType
 * refreshes the counts and subscribes to construction events that trigger recounts. OnDisable
 * removes those subscriptions, so each show should be matched by a disable. The toggle acts on the
 * facility list cached by the last UpdateInfo.
 */
using DrateLix.Commands;
using DrateLix.Game.Buildings;
using DrateLix.Game.Staff;
using DrateLix.Utilities;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SuppliesManagement
{
    public class GeneralInformation : MonoBehaviour
	{
		private List<ILoadFacility_New> m_facilities = new List<ILoadFacility_New>();

		[SerializeField] private GeneralInfoItem m_numberOfStations;
		[SerializeField] private GeneralInfoItem m_numberOfSlots;
		[SerializeField] private GeneralInfoItem m_numberOfStorages;
		[SerializeField] private ResourceInfoPanel m_resourceInfoPanel;
		[SerializeField] private Toggle m_generalSwitch;

		private JobType m_jobType;

		private ResourceStorageManager resourceStorageManager;
		private FacilitiesManager m_facilitiesManager;
		private ConstructionManager m_contractsManager;

		private void Awake()
		{
			m_generalSwitch.onValueChanged.AddListener(StatusSwitchChanged);
			// The listener is already attached, but m_facilities is still empty here, so any
			// change event sends no commands.
			m_generalSwitch.isOn = true;
			
			resourceStorageManager = DependencyResolver.Get<ResourceStorageManager>(true);
			m_facilitiesManager = DependencyResolver.Get<FacilitiesManager>(true);
			m_contractsManager = DependencyResolver.Get<ConstructionManager>(true);
		}

		/// <summary>
		/// Each call adds the event handlers again; OnDisable removes only one of each.
		/// </summary>
		public void ShowWithJobType(JobType jobType)
		{
			m_jobType = jobType;
			UpdateInfo();
			m_resourceInfoPanel.ShowInfoForActor(null, m_jobType);
			m_resourceInfoPanel.SubscribeForUpdate();
			m_contractsManager.PlaceNewObjectEvent += UpdateBuildings;
			m_contractsManager.RemoveObjectEvent += UpdateBuildings;
			m_contractsManager.MoveObjectEvent += MoveObjectEvent;
		}
		public void OnDisable()
		{
			m_resourceInfoPanel.UnsubscribeFromUpdate();
			m_contractsManager.PlaceNewObjectEvent -= UpdateBuildings;
			m_contractsManager.RemoveObjectEvent -= UpdateBuildings;
			m_contractsManager.MoveObjectEvent -= MoveObjectEvent;
		}

		private void UpdateBuildings(ObjectEditor newObject, ulong entityId)
		{
			UpdateInfo();
		}
		/// <summary>
		/// Moves change the layout but not the totals' inputs beyond what UpdateInfo recounts, so
		/// all three events share the same full refresh.
		/// </summary>
		private void MoveObjectEvent(ObjectEditor arg1, ulong arg2, bool arg3)
		{
			UpdateInfo();
		}

		private void UpdateInfo()
		{
			var jobTypes = new List<JobType> { m_jobType };
			List<ILoadFacility_New> facilities = m_facilitiesManager.GetFacilities(jobTypes);
			int stationsCount = 0;
			int slotsCount = 0;
			m_facilities.Clear();
			foreach (ILoadFacility_New facility in facilities)
			{
				// Facilities with ignoreLinking are excluded from the counts and from the toggle's
				// target list.
				if (facility.ignoreLinking)
				{
					continue;
				}
				stationsCount++;
				slotsCount += facility.workingSlotsCount;
				m_facilities.Add(facility);
			}
			m_numberOfStations.SetNumber(stationsCount);
			m_numberOfSlots.SetNumber(slotsCount);
			// The storage count comes from the storage manager, separately from the facility list.
			m_numberOfStorages.SetNumber(resourceStorageManager.GetStorageData(jobTypes[0]).GetStoragesNumber());
		}
		
		/// <summary>
		/// Sends a command only for facilities cached by the last UpdateInfo; on is Start, off is
		/// Stop.
		/// </summary>
		public void StatusSwitchChanged(bool newValue)
		{
			foreach (ILoadFacility_New facility in m_facilities)
			{
				// Reaches the building's ObjectEditor through the ObjectEditorLink on its tracking
				// icon group.
				ObjectEditor objectEditor = facility.trackingIconGroup.GetComponent<ObjectEditorLink>().objectEditor;
				if (newValue)
				{
					StartWorking(objectEditor);
				}
				else
				{
					StopWorking(objectEditor);
				}
			}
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
			// stop true maps to State.Stop. A command that CheckCommand blocks is dropped without
			// feedback.
			ICommand command = new ChangeBuildingStateCommand(editor.entity.entityId, stop ? ChangeBuildingStateCommand.State.Stop : ChangeBuildingStateCommand.State.Start);
			CommandManager commandManager = DependencyResolver.Get<CommandManager>(true);
			CommandBlocker dependencyResolverCommandBlockerCommandBlockerKey;
			if (!commandManager.CheckCommand(command, out dependencyResolverCommandBlockerCommandBlockerKey))
			{
				return;
			}
			commandManager.ExecuteCommand(command);
		}
	}
}
