/*
 * Shows one CheckPointStaff's current flight: its name, the start and end of its interval, and the
 * serviced and total counts. Two ShowInfoForActor overloads serve ObjectWindow and FacilityWindow
 * and behave the same; the facility index is ignored. Between SubscribeForUpdate and
 * UnsubscribeFromUpdate the labels refresh on the checkpoint's UpdateInfoEvent. Both calls
 * dereference m_checkPoint, so they need a successful ShowInfoForActor first.
 */
using DrateLix.Structures;
using TMPro;
using UnityEngine;

public class FlightCheckPointInfoPanel : MonoBehaviour, ObjectWindow.IActorInfoPanel, FacilityWindow.IFacilityInfoPanel
{
    [SerializeField] private string m_headerTitle  = "Flight";
    [SerializeField] private TMP_Text m_flightId    = default;
    [SerializeField] private TMP_Text m_startTime   = default;
    [SerializeField] private TMP_Text m_endTime     = default;
    [SerializeField] private TMP_Text m_serviced    = default;
    [SerializeField] private TMP_Text m_total       = default;
    [SerializeField] private Sprite m_headerSprite  = default;

    private IFlightDataCheckPoint m_flightDataInfo  = default;
    private CheckPointStaff       m_checkPoint      = null;

    public ObjectWindow objectWindow { get; set; }

    public bool ShouldShowLeftPanel(out float overridenWidth)
    {
        overridenWidth = -1f;
        return true;
    }

    public float GetRightPanelWidth()
    {
        return -1f;
    }

    public void ShowInfoForActor(Actor actor)
    {
        // The same actor is cast twice, and the flight-data view may be null while the checkpoint
        // is not; UpdatePanel then shows placeholders.
        m_flightDataInfo = actor as IFlightDataCheckPoint;
        m_checkPoint     = actor as CheckPointStaff;

        // When this fails, both fields have already been overwritten, but the labels keep their
        // previous text.
        if(m_checkPoint == null)
        {
            Debug.LogError("wrong check Point");
            return;
        }

        UpdatePanel();
    }

    public void SubscribeForUpdate()
    {
        m_checkPoint.UpdateInfoEvent += UpdatePanel;
    }

    public void UnsubscribeFromUpdate()
    {
        m_checkPoint.UpdateInfoEvent -= UpdatePanel;
    }

    public void ParentWindowActiveStatusChanged(bool active)
    {
        
    }

    public void UpdatePanel()
    {
        // Placeholders are shown in two cases: the actor lacks the flight-data interface, or it
        // currently has no flight.
        if(m_flightDataInfo == null)
        {
            ShowEmpty();
            return;
        }

        FlightData flightData = m_flightDataInfo.GetFlightData();

        if(flightData == null)
        {
            ShowEmpty();
            return;
        }

        m_flightId.text     = flightData.flightSettings.flightName;

        // The interval and counts are read from the checkpoint, not from the FlightData object;
        // only the name comes from FlightData.
        Interval interval   = m_flightDataInfo.GetInterval();
        m_startTime.text    = interval.start.ToShortTimeString();
        m_endTime.text      = interval.end.ToShortTimeString();

        m_serviced.text     = m_flightDataInfo.serviced.ToString();
        m_total.text        = m_flightDataInfo.total.ToString();
    }

    void ShowEmpty()
    {
        m_flightId.text     = "-";
        m_startTime.text    = "-";
        m_endTime.text      = "-";
        m_serviced.text     = "-";
        m_total.text        = "_";
    }

    /// <summary>
    /// Used by FacilityWindow; the facility index has no effect on the result.
    /// </summary>
    public void ShowInfoForActor(Actor actor, int facilityIndex)
    {
        m_flightDataInfo = actor as IFlightDataCheckPoint;
        m_checkPoint = actor as CheckPointStaff;

        if (m_checkPoint == null)
        {
            Debug.LogError("wrong check Point");
            return;
        }

        UpdatePanel();
    }

    public void SetAppearProgress(float progress)
    {
        
    }

    public string headerTitle => m_headerTitle;

    public Sprite headerSprite => m_headerSprite;
}
