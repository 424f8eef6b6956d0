using UnityEngine;
using DrateLix.Time;
using DrateLix.Utilities;

public class TimeManagerEditor: MonoBehaviour
{
    [Range(0,24)]
    public float time = 12;
    /// <summary>
    /// Off by default, so the slider changes nothing until this is enabled.
    /// </summary>
    public bool canChangeTime = false;

    private TimeManager m_timeManager;
    // Start is called before the first frame update
    void Start()
    {
        m_timeManager = DependencyResolver.Get<TimeManager>(true);
        UpdateTime();
    }

    // Update is called once per frame
    private void Update()
    {
        UpdateTime();
    }

    protected void UpdateTime()
    {
        if (canChangeTime)
        {
            // The slider hour is added to the starting date and then moved back 8 hours; for
            // example, 12 gives the start plus 4 hours.
            m_timeManager.SetTime(TimeManager.StartingDateTime.AddHours(time).AddHours(-8), false);
        }
    }
}
