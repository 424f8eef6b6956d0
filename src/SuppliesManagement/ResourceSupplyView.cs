/*
 * Holds the delivery graph, status panel and contracts list for the supplies screen. SwitchPanel
 * swaps the graph with the status panel, and a UI sound plays whenever the view is disabled.
 */
using AwesomeCharts;
using DrateLix;
using DrateLix.Utilities;
using TMPro;
using UnityEngine;

namespace SuppliesManagement
{
    public class ResourceSupplyView : MonoBehaviour
    {
        [SerializeField]
        private DeliveryGraph                   m_deliveryGraph;
        [SerializeField]
        private ResourceStatusPanel    m_statusPanel;
        [SerializeField]
        private SupplyContractsView             m_supplyContractsView;
        protected void OnEnable()
        {
            UpdateView();
        }

        protected void OnDisable()
        {
            SoundManager.mainAudio.PlaySound("Play_UI_Switch");
        }

        public void SwitchPanel()
        {
            // The status panel copies the graph's state before the graph flips, so if the two
            // start opposite, exactly one shows: an active graph turns off and the status panel
            // turns on.
            m_statusPanel.gameObject.SetActive(m_deliveryGraph.gameObject.activeSelf);
            m_deliveryGraph.gameObject.SetActive(!m_deliveryGraph.gameObject.activeSelf);
        }
        
        private void UpdateView()
        {
        }
    }
}
