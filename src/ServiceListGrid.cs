/*
 * Draws a set of services as a grid of icons, plus an optional grid of badges, and keeps the
 * per-cell tooltip texts of a GridInput. Setup has to run first: it builds a map from service
 * value to grid cell, a map from cell back to service value, and a shared table holding three
 * tooltip variants per service. ShowStates, ShowAcceptanceInfo and ShowSelectedServices each build
 * fresh per-cell arrays and pass them to the grids together with the cell-to-service map. Cells
 * that get no data take m_absentServicesId, which is 0 when absent services are shown and -1 when
 * they are hidden.
 */
using System.Collections.Generic;
using UnityEngine;

public class ServiceListGrid : MonoBehaviour
{
    /// <summary>
    /// These numeric values go straight to the grid as cell states. ShowStates casts them, while
    /// the other methods write 1 and 2 directly, which are the values of RequiredAbsent and
    /// Required.
    /// </summary>
    public enum ServiceState
    {
        NotNeeded,
        RequiredAbsent,
        Required,
        OptionalRequested,
        Optional,
        OptionalAbsent,
    }

    #region Serialized Fields

    [SerializeField]
    private GridGraphics m_servicesGrid;
    [SerializeField]
    private GridGraphics m_badgesGrid;
    [SerializeField]
    public GridInput input;
    [SerializeField]
    private bool m_showAbsentServices = true;

    #endregion

    /// <summary>
    /// These index each service's three-entry description list built in Setup.
    /// </summary>
    private static readonly int NormalDescription = 0;
    private static readonly int AvailableDescription = 1;
    private static readonly int NotAvailableDescription = 2;

    /// <summary>
    /// This field is static, so the first Setup in any instance builds it and every instance reuses
    /// it. Later calls with other service lists add no entries.
    /// </summary>
    private static Dictionary<CombinedServiceType, List<string>> m_descriptions;
    /// <summary>
    /// Maps a service value to its cell index, or to -1 when the service has no cell.
    /// </summary>
    private int[] m_visibleMap;
    /// <summary>
    /// Maps a cell index to its service value, or to -1 for an empty cell.
    /// </summary>
    private int[] m_reverseMap;
    private int m_absentServicesId;

    public void Setup(List<CombinedServiceType> allServices)
    {
        int visibleServicesAmount = 13; //Hardcoded services amount
        // The cell count is width times height, so a 4 by 3 grid gives 12 cells.
        int allServicesAmount = m_servicesGrid.gridWidth * m_servicesGrid.gridHeight;

        m_visibleMap = new int[visibleServicesAmount];
        m_reverseMap = new int[allServicesAmount];
        m_absentServicesId = m_showAbsentServices ? 0 : -1;

        for (int i = 0; i < m_reverseMap.Length; i++)
        {
            m_reverseMap[i] = -1;
        }

        for (int i = 0; i < m_visibleMap.Length; i++)
        {
            m_visibleMap[i] = -1;
        }

        // The service at list position i goes to cell i. Services past the cell count are left out
        // of both maps.
        for (int i = 0; i < allServices.Count; i++)
        {
            CombinedServiceType service = allServices[i];

            if (i < m_reverseMap.Length)
            {
                m_visibleMap[(int)service] = i;
                m_reverseMap[i] = (int)service;
            }
        }

        // Entry 1 appends the localized available text, and entry 2 appends the text asking for a
        // facility building connected to the ramp.
        if (m_descriptions == null)
        {
            m_descriptions = new Dictionary<CombinedServiceType, List<string>>();

            foreach (CombinedServiceType val in allServices)
            {
                string desc = val.GetUIString();
                List<string> dict = new List<string>
                {
                    desc,
                    desc + LocalizationManager.GetLocalized("SERVICE_LIST_IS_AVAILABLE_STRING"),
                    desc + LocalizationManager.GetLocalized("SERVICE_LIST_IS_NOT_AVAILABLE_FOR_THE_RAMP_YOU_HAVE_TO_BUILD_A_FACILITY_BUILDING_AND_CONNECT_IT_TO_THE_RAMP_STRING"),
                };

                m_descriptions.Add(val, dict);
            }
        }

        // Adds one description per cell, in cell order, so the later methods can overwrite
        // input.descriptions by cell index. Cells whose map value is not above zero get an empty
        // string.
        if (input != null)
        {
            input.descriptions.Clear();

            for (int i = 0; i < allServicesAmount; i++)
            {
                int val = m_reverseMap[i];

                if (val > 0)
                {
                    CombinedServiceType service = (CombinedServiceType)val;

                    input.descriptions.Add(service.GetUIString());
                }
                else
                {
                    input.descriptions.Add(string.Empty);
                }
            }
        }
    }

    /// <summary>
    /// Copies the first 11 cells of the map. states is read by list position, so states[i] applies
    /// to cell i, and NotNeeded becomes the absent state. No badges are sent here.
    /// </summary>
    public void ShowStates(List<ServiceState> states)
    {
        const int flightMonitorServicesAmount = 11;
        int[] reverseMap = new int[flightMonitorServicesAmount];
        int[] states_ = new int[flightMonitorServicesAmount];
        int[] badges = new int[flightMonitorServicesAmount];
        int[] badgeColors = new int[flightMonitorServicesAmount];

        for (int i = 0; i < flightMonitorServicesAmount; i++)
        {
            reverseMap[i] = m_reverseMap[i];
            states_[i] = m_absentServicesId;

            badges[i] = -1;
            badgeColors[i] = 0;
        }

        for (int i = 0; i < states.Count; i++)
        {
            ServiceState state = states[i];

            if (state == ServiceState.NotNeeded)
                states_[i] = m_absentServicesId;
            else
                states_[i] = (int)state;
        }

        m_servicesGrid.SetData(reverseMap, states_);
    }

    /// <summary>
    /// Copies the first 12 cells. If the ramp can accept right now, available services get state 2,
    /// all others the absent state, and tooltips stay as they were. Otherwise a service that is
    /// requested but unavailable gets state 1, badge 0 and the not-available tooltip. For example,
    /// available gives state 2 with the available text, and neither available nor requested gives
    /// the absent state with the plain text.
    /// </summary>
    public void ShowAcceptanceInfo(AcceptanceInfo acceptance)
    {
        int visualServicesAmount = 12;
        int[] reverseMap = new int[visualServicesAmount];
        int[] states = new int[visualServicesAmount];
        int[] badges = new int[visualServicesAmount];
        int[] badgeColors = new int[visualServicesAmount];

        for (int i = 0; i < visualServicesAmount; i++)
        {
            reverseMap[i] = m_reverseMap[i];
            states[i] = m_absentServicesId;

            badges[i] = -1;
            badgeColors[i] = 0;
        }

        if (acceptance.canAcceptRightNow)
        {
            for (int i = 0; i < acceptance.serviceStates.Count; i++)
            {
                AcceptanceInfo.ServiceInfo serviceInfo = acceptance.serviceStates[i];

                // A service without a cell maps to -1 and is skipped.
                int j = m_visibleMap[(int)serviceInfo.service];

                if (j >= 0)
                {
                    states[j] = serviceInfo.available ? 2 : m_absentServicesId;
                }
            }
        }
        else
        {
            for (int i = 0; i < acceptance.serviceStates.Count; i++)
            {
                AcceptanceInfo.ServiceInfo serviceInfo = acceptance.serviceStates[i];

                int j = m_visibleMap[(int)serviceInfo.service];

                if (j >= 0)
                {
                    states[j] = serviceInfo.available ? 2 : serviceInfo.requested ? 1 : m_absentServicesId;
                    badges[j] = (!serviceInfo.available && serviceInfo.requested) ? 0 : -1;
                }
            }

            if (input != null)
            {
                for (int i = 0; i < acceptance.serviceStates.Count; i++)
                {
                    AcceptanceInfo.ServiceInfo serviceInfo = acceptance.serviceStates[i];

                    int j = m_visibleMap[(int)serviceInfo.service];

                    if (j >= 0)
                    {
                        if (serviceInfo.available)
                        {
                            input.descriptions[j] = m_descriptions[serviceInfo.service][AvailableDescription];
                        }
                        else if (serviceInfo.requested)
                        {
                            input.descriptions[j] = m_descriptions[serviceInfo.service][NotAvailableDescription];
                        }
                        else
                        {
                            input.descriptions[j] = m_descriptions[serviceInfo.service][NormalDescription];
                        }
                    }
                }
            }
        }

        m_servicesGrid.SetData(reverseMap, states);
        // The badge grid is optional; without it, only the service grid is updated.
        m_badgesGrid?.SetData(badges, badgeColors);
    }

    /// <summary>
    /// Selected services that have a cell get state 2, and every other cell keeps the absent state.
    /// Tooltips of mapped cells are reset first, to the plain text when absent services are shown
    /// or to empty when they are not. Selected cells then get the plain text again, so with hidden
    /// absent services only selected cells have a tooltip.
    /// </summary>
    public void ShowSelectedServices(List<CombinedServiceType> selectedServices)
    {
        int visualServicesAmount = 12;
        int[] reverseMap = new int[visualServicesAmount];
        int[] states = new int[visualServicesAmount];
        int[] badges = new int[visualServicesAmount];
        int[] badgeColors = new int[visualServicesAmount];

        for (int i = 0; i < visualServicesAmount; i++)
        {
            reverseMap[i] = m_reverseMap[i];
            states[i] = m_absentServicesId;

            badges[i] = -1;
            badgeColors[i] = 0;
        }

        foreach (CombinedServiceType service in selectedServices)
        {
            int i = m_visibleMap[(int)service];

            if (i >= 0)
            {
                states[i] = 2;
            }
        }

        if (input != null)
        {
            for (int i = 0; i < visualServicesAmount; i++)
            {
                int service = m_reverseMap[i];

                if (service > 0)
                {
                    CombinedServiceType serviceType = (CombinedServiceType)service;

                    input.descriptions[i] = m_showAbsentServices ? m_descriptions[serviceType][NormalDescription] : string.Empty;
                }
            }

            foreach (CombinedServiceType service in selectedServices)
            {
                int i = m_visibleMap[(int)service];

                if (i >= 0)
                {
                    input.descriptions[i] = m_descriptions[service][NormalDescription];
                }
            }
        }

        m_servicesGrid.SetData(reverseMap, states);
        m_badgesGrid?.SetData(badges, badgeColors);
    }
}
