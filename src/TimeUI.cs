/*
 * Shows the game clock, the year and the name of the current period of day. Each label is optional
 * and is rewritten only when its minute, year or hour changes. Start must resolve the operational
 * manager before the period label can update.
 */
using DrateLix.Utilities;
using DrateLix.Time;
using TMPro;
using UnityEngine;

public class TimeUI : MonoBehaviour
{
    [SerializeField] private TMP_Text m_time;
    [SerializeField] private TMP_Text m_periodOfDay;
    [SerializeField] private TMP_Text m_year;
    /// <summary>
    /// The -1 values force every label to be written on the first call.
    /// </summary>
    private int m_lastMinute = -1;
    private int m_lastHour = -1;
    private int m_lastYear = -1;
    private OperationalManager m_opManager;

    void Awake()
    {
    }

    private void Start()
    {
        m_opManager = DependencyResolver.Get<OperationalManager>();
        UpdateTime();
    }

    // Update is called once per frame
    void Update()
    {
        UpdateTime();
    }

    private void UpdateTime()
    {
        var date = TimeManager.Now;
        if (m_time != null && m_lastMinute != date.Minute)
        {
            m_lastMinute = date.Minute;
            // Hour without a leading zero, minutes with two digits, for example "7:05".
            m_time.text = date.ToString("H:mm");
        }

        var year = TimeManager.CurrentYear;
        if (m_year != null && m_lastYear != year)
        {
            m_lastYear = year;
            m_year.text = year.ToString();
        }

        if (m_periodOfDay != null && m_lastHour != date.Hour)
        {
            m_lastHour = date.Hour;
            // The minute of the day, floored, is passed to the operational manager for the
            // localized period name. This is checked only once per hour change.
            int currentMinuteOfDay = Mathf.FloorToInt((float)date.TimeOfDay.TotalMinutes);
            var currentTimeZone = m_opManager.GetTimeZoneLocalized(currentMinuteOfDay);

            m_periodOfDay.text = currentTimeZone;
        }
    }
}
