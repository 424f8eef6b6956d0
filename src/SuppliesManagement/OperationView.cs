/*
 * Lists the load facilities that serve one job type in a recycling vertical scroll list.
 * ShowWithJobType stores the job type, subscribes to the construction manager's place, remove and
 * move events, and builds the list; each of those events rebuilds it. OnDisable drops the
 * subscriptions and plays a switch sound. The scroll helper calls DataProvider to fill a row for
 * an index into m_facilities.
 */
using System.Collections.Generic;
using DrateLix;
using DrateLix.Game.Staff;
using DrateLix.Utilities;
using TMPro;
using UnityEngine;
using UnityEngine.UI;


namespace SuppliesManagement
{
    public class OperationView : MonoBehaviour
    {
        [SerializeField] private TMP_Text noStations;
        [SerializeField] private ScrollRect m_scroll;
        [SerializeField] private OperationViewItem m_prefab;
        [SerializeField] private OperationConnectedRampsView m_operationConnectedRamps;
        
        private SmartScrollList<OperationViewItem> m_scrollHelper;
        private FacilitiesManager m_facilitiesManager;
        private ConstructionManager m_constractionManager;

        private List<ILoadFacility_New> m_facilities = new List<ILoadFacility_New>();
        
        private JobType m_jobType;

        private void Awake()
        {
            m_facilitiesManager = DependencyResolver.Get<FacilitiesManager>();
            m_scrollHelper = new SmartScrollList<OperationViewItem>(
                m_scroll, 
                m_prefab, 
                DataProvider,
                SmartScrollList<OperationViewItem>.Setup.Vertical);
            m_constractionManager = DependencyResolver.Get<ConstructionManager>();
        }

        public void ShowWithJobType(JobType jobType)
        {            
            m_jobType = jobType;
            // These subscriptions stay until OnDisable, so the list refreshes whenever a building
            // is placed, removed or moved while the view is shown.
            m_constractionManager.PlaceNewObjectEvent += UpdateBuildings;
            m_constractionManager.RemoveObjectEvent += UpdateBuildings;
            m_constractionManager.MoveObjectEvent += MoveObjectEvent;
            UpdateFacilities();
        }

        public void OnDisable()
        {
            SoundManager.mainAudio.PlaySound("Play_UI_Switch");
            m_constractionManager.PlaceNewObjectEvent -= UpdateBuildings;
            m_constractionManager.RemoveObjectEvent -= UpdateBuildings;
            m_constractionManager.MoveObjectEvent -= MoveObjectEvent;
        }

        private void UpdateBuildings(ObjectEditor newObject, ulong entityId)
        {
            UpdateFacilities();
        }

        private void MoveObjectEvent(ObjectEditor arg1, ulong arg2, bool arg3)
        {
            UpdateFacilities();
        }

        private void UpdateFacilities()
        {
            m_facilities.Clear();
            List<JobType> jobs = new List<JobType>{m_jobType};
            foreach (ILoadFacility_New facility in m_facilitiesManager.GetFacilities(jobs))
            {
                // Facilities flagged ignoreLinking are left out of both the list and the count
                // that drives the empty label.
                if (!facility.ignoreLinking)
                {
                    m_facilities.Add(facility);
                }
            }

            noStations.gameObject.SetActive(m_facilities.Count == 0);
            // The helper gets the new count first, then redraws the rows it shows from the rebuilt
            // list.
            m_scrollHelper.SetCount(m_facilities.Count);
            m_scrollHelper.UpdateVisibleItems();
        }

        private void DataProvider(int index, OperationViewItem viewItem)
        {
            // index is a position in m_facilities as rebuilt by the last UpdateFacilities call.
            viewItem.UpdateView(m_facilities[index], m_jobType);
        }
    }
}
