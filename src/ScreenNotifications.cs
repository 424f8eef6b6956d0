/*
 * Shows queued text messages one at a time, each for m_duration seconds, and plays a sound on show
 * and on hide. Add and ResetAll work on a static queue shared by all instances, so any code can
 * post a message. Whichever instance's Update runs first takes the next message off the queue.
 */
using DrateLix.Time;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class ScreenNotifications : MonoBehaviour
{
    [SerializeField] TMP_Text m_text;
    [SerializeField] Image m_background;

    [SerializeField] private float m_duration = 1f;

    /// <summary>
    /// Static, so messages added before an instance exists wait here. Destroying an instance clears
    /// the queue.
    /// </summary>
    private static readonly List<string> m_nextNotifications = new List<string>();
    private float? m_timeToNext;

    private void Awake()
    {
        Hide();
    }

    private void OnDestroy()
    {
        m_nextNotifications.Clear();
    }

    private void Update()
    {
        // Null means nothing is showing, so the queue is checked every frame until a message
        // arrives.
        if (m_timeToNext == null)
        {
            ShowNext();
        }
        else if (m_timeToNext <= 0f)
        {
            // Hiding and showing in the same frame lets queued messages follow one another with no
            // gap. With a 1 second duration, three messages take about 3 seconds.
            HideCurrent();
            ShowNext();
        }
        else
        {
            m_timeToNext -= UnityEngine.Time.deltaTime;
        }
    }

    private void ShowNext()
    {
        if (m_nextNotifications.Count > 0)
        {
            m_timeToNext = m_duration;

            m_text.text = m_nextNotifications[0];
            m_nextNotifications.RemoveAt(0);
            Show();
        }
    }

    private void HideCurrent()
    {
        m_timeToNext = null;
        Hide();
    }

    private void Show()
    {
        SoundManager.mainAudio.PlaySound("Play_Smaller_Switch");

        m_text.gameObject.SetActive(true);
        m_background.gameObject.SetActive(true);
    }

    private void Hide()
    {
        m_text.gameObject.SetActive(false);
        m_background.gameObject.SetActive(false);

        if (SoundManager.mainAudio != null)
        {
            SoundManager.mainAudio.PlaySound("Play_Smaller_Switch");
        }
    }

    public static void Add(string message)
    {
        // Null, empty and whitespace-only messages are dropped.
        if (!string.IsNullOrWhiteSpace(message))
        {
            m_nextNotifications.Add(message);
        }
    }
    public static void ResetAll()
    {
        m_nextNotifications.Clear();
    }
}
