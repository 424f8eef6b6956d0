/*
 * Lists the actors linked to a load facility under the link group of the job's combined service
 * type. ShowFor turns the job type into that group key, stores the facility and rebuilds the list.
 * UpdateView destroys the previous rows, asks ObjectLinker for the linked ids and creates one row
 * per id that resolves to an actor, showing a placeholder label when no row was made.
 */
using System.Collections.Generic;
using DrateLix;
using DrateLix.Game.Staff;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SuppliesManagement
{
    public class OperationConnectedRampsView : MonoBehaviour
    {
        [SerializeField] private TextMeshProUGUI m_noRampsConnected;
        [SerializeField] private ScrollRect m_scroll;
        [SerializeField] private OperationConnectedRampsViewItem m_prefab;
        
        private ILoadFacility_New m_facility;

        private List<OperationConnectedRampsViewItem> m_rampsViewItems = new List<OperationConnectedRampsViewItem>();
        
        private int m_group;

        public void ShowFor(ILoadFacility_New facility, JobType jobType)
        {
            CombinedServiceType combinedService = ResourceHelper.combineServiceTypesByJobType[jobType];
            // The group key is LinkTool's hash of a one-element list holding the combined service
            // type, so job types that map to the same combined service share it.
            m_group = LinkTool.GetHashCode(new List<int>(){ (int) combinedService });
            m_facility = facility;
            UpdateView();
        }

        private void UpdateView()
        {
            // The template is switched on while cloning so the clones start active, then switched
            // off at the end so it never shows as a row itself.
            m_prefab.gameObject.SetActive(true);
            foreach (OperationConnectedRampsViewItem viewItem in m_rampsViewItems)
            {
                Destroy(viewItem.gameObject);
            }
            m_rampsViewItems.Clear();
            
            List<ulong> linkedIds = ObjectLinker.GetRelations(m_facility.id, m_group);

            if (linkedIds != null)
            {
                foreach (ulong linkId in linkedIds)
                {
                    Actor targetActor;
                    if (!ActorsManager.TryGet(linkId, out targetActor))
                    {
                        // Ids whose actor can't be found are logged and skipped, so they neither
                        // make a row nor count against the empty label.
                        Debug.LogError("object is missing");
                    }
                    else
                    {
                        OperationConnectedRampsViewItem item = Instantiate(m_prefab, m_scroll.content);
                        item.UpdateView(targetActor);
                        m_rampsViewItems.Add(item);
                    }
                }
            }

            m_noRampsConnected.gameObject.SetActive(m_rampsViewItems.Count == 0);
            m_prefab.gameObject.SetActive(false);
        }
    }
}
