/*
 * Shows the flight a check-in point is currently serving: flight name, session start and end times
 * and processing speed, or dashes when no valid flight is assigned. ShowInfoForActor reads the
 * data once. SubscribeForUpdate and UnsubscribeFromUpdate attach UpdatePanel to the check-in's
 * update event, and ShowInfoForActor must have stored a check-in before either is called.
 */
using UnityEngine;
using TMPro;
using DrateLix.Game;
using DrateLix.Utilities;
using DrateLix.Game.Buildings;

public class CheckinInfoPanel : MonoBehaviour, ObjectWindow.IActorInfoPanel
{
    [SerializeField] private TMP_Text m_flightId;
    [SerializeField] private TMP_Text m_startTime;
    [SerializeField] private TMP_Text m_endTime;
    [SerializeField] private TMP_Text m_speed;
    [SerializeField] private TMP_Text m_passengers;

    FlightsDataManager m_dataManager;
    /// <summary>
    /// Set by ShowInfoForActor; null if the last actor given was not a check-in point.
    /// </summary>
    CheckPointCheckIn m_checkIn;

    private void Awake()
    {
        m_dataManager = DependencyResolver.Get<FlightsDataManager>(true);
    }

    public ObjectWindow objectWindow
    {
        get;
        set;
    }

    public bool ShouldShowLeftPanel(out float overridenWidth)
    {
        overridenWidth = -1;
        return true;
    }

    public float GetRightPanelWidth()
    {
        return -1;
    }

    public void ShowInfoForActor(Actor actor)
    {
        // For any other actor an error is logged and the texts are left as they were.
        m_checkIn = actor as CheckPointCheckIn;
        if (m_checkIn == null)
        {
            Debug.LogError("it is not a checkin");
            return;
        }
        var flightId = m_checkIn.entity.currentFlight;
        // Flight data is looked up only for a valid id; otherwise every field shows a dash and
        // passengers show 0/0.
        if(GlobalEntity.IsValidId(flightId))
        {
            var flightData = m_dataManager.Get(flightId);

            m_flightId.text = flightData.flightName;
            m_passengers.text = LocalizationManager.GetLocalized("NOT_AVAILABLE_MSG");
            var time = m_checkIn.entity.start;
            m_startTime.text = time.ToShortTimeString();
            // The end time is the session start plus the session timeout in minutes; for example a
            // start of 10:00 with a timeout of 45 shows 10:45.
            m_endTime.text = time.AddMinutes(m_checkIn.entity.session.timeout).ToShortTimeString();
            m_speed.text = m_checkIn.currentCapacityPerMinute.ToString();
        }
        else
        {
            ShowEmpty();
        }
    }

    public void SubscribeForUpdate()
    {
        m_checkIn.UpdateInfoEvent += UpdatePanel;
    }

    public void UnsubscribeFromUpdate()
    {
        m_checkIn.UpdateInfoEvent -= UpdatePanel;
    }

    public void UpdatePanel()
    {

    }

    public void ParentWindowActiveStatusChanged(bool active)
    {
    }

    private void ShowEmpty()
    {
        m_flightId.text = "-";
        m_startTime.text = "-";
        m_endTime.text = "-";
        m_speed.text = "-";
        m_passengers.text = string.Format("{0}/{1}", 0,0);
    }

    private void ShowFlightData(FlightData flightData)
    {
    }
}
