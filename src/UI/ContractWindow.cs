/*
 * Contract list window that shows the contracts helper while it is enabled and hides it when it is
 * about to close, and refreshes the airline list on its airline tab each time it becomes active.
 * The enum lists the fields the contract list can be sorted by.
 */
using UnityEngine;
using UnityEngine.UI;

namespace UI
{
    public class ContractWindow : Window
    {
        [SerializeField] private ContractInfoView m_contractPrefab;

        [SerializeField] private ScrollRect   m_contractsScroll;

        [SerializeField] RectTransform        m_filtersHeader;
        [SerializeField] RectTransform        m_filtersToggleImage;
        [SerializeField] SortButton[]         m_contractSortingViews;
        [SerializeField] FilterView[]         m_contractFilteringViews;

        [SerializeField] RectTransform m_airlineTab;

        [SerializeField] private float m_filterHandling;
        [SerializeField] private float m_filterReward;
        [SerializeField] private float m_filterPenalty;

        [SerializeField] float m_offsetOn;
        [SerializeField] float m_offsetOff;

        SortFilter<Contract, ContractSortFields> m_sorter;

        bool m_isShownAirlineTab = false;

        [SortEnum]
        public enum ContractSortFields
        {
            Company, Name, State, TurnAround, StartTime, Penalty, Reward, Handling, AirplaneSize, AirplaneType, FlightsPerContract, NumberOfCycles
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            // Paired with WindowWillBeClosed, which hides the same helper.
            DrateLix.Utilities.DependencyResolver.Get<UIController>(true).ShowHelper(UIController.UIHelperWindow.Contracts, true);
        }

        public override bool ShouldCloseWindow()
        {
            return true;
        }

        public override void WindowWillBeClosed()
        {
            DrateLix.Utilities.DependencyResolver.Get<UIController>(true).ShowHelper(UIController.UIHelperWindow.Contracts, false);
        }

        public override void WindowStatusChanged(bool isActive)
        {
            if (isActive)
            {
                // The airline tab must carry an AirlinesList component, as its list is refreshed
                // on each activation.
                m_airlineTab.GetComponent<AirlinesList>().UpdateAirlines(true);
            }
        }
    }

}
