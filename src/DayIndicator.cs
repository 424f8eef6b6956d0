/*
 * Plays the ambience sound once at start, then each frame turns the current time of day into a
 * whole-degree angle on a 0–360 dial. That angle rotates the dial, keeps the sun and moon icons
 * unrotated, and drives the DayNight sound parameter.
 */
using DrateLix.Time;
using UnityEngine;

public class DayIndicator : MonoBehaviour
{
    [SerializeField] private float m_offset = 135.1f;

    private int m_dayDuration;
    [SerializeField] private RectTransform m_rotator;
    [SerializeField] private RectTransform m_sun;
    [SerializeField] private RectTransform m_moon;
	
    // Start is called before the first frame update
    void Start()
    {
        m_dayDuration = TimeSlotsZoneSettings.kMinutesInDay;
        SoundManager.mainAudio.PlaySound("Play_Ambience");
    }

    // Update is called once per frame
    void Update()
    {
        var current = TimeManager.Now.TimeOfDay;

        // The elapsed fraction of the day times 360, rounded. With a 1440-minute day, 06:00 (360
        // minutes) gives 360 / 1440 × 360 = 90.
        var angle = Mathf.RoundToInt(((float)current.TotalMinutes / m_dayDuration) * 360);
	
        AkSoundEngine.SetRTPCValue("DayNight", angle, gameObject);

        m_rotator.rotation = Quaternion.Euler(0, 0, m_offset +  angle);
        m_sun.rotation = Quaternion.identity;
        m_moon.rotation = Quaternion.identity;
    }
}
