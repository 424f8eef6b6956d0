/*
 * Moves a UI element along a line from start to end to match the time of day. It updates only when
 * the game minute changes.
 */
using DrateLix.Time;
using DrateLix.Utilities;
using UnityEngine;

public class TimePosition : MonoBehaviour
{
    public Vector2 m_start;
    public Vector2 m_end;
    private RectTransform m_transfrom;
    private int m_lastMinute = -1;

    // Start is called before the first frame update
    void Start()
    {
        m_transfrom = GetComponent<RectTransform>();
    }

    private void OnEnable()
    {
        // Resets the minute so the first Update after enabling repositions the element.
        m_lastMinute = -1;
    }

    // Update is called once per frame
    void Update()
    {
        var date = TimeManager.Now;
        if (m_lastMinute != date.Minute)
        {
            m_lastMinute = date.Minute;

            // Fraction of the day elapsed, used to blend between the start and end positions.
            var progress = (float)(date.TimeOfDay.TotalMinutes / UI.Day.MinutesInADay);
            m_transfrom.anchoredPosition = Vector2.Lerp(m_start, m_end, progress);
        }
    }
}
