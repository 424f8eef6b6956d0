/*
 * Shows a credits panel that scrolls upward and then closes itself. StartShow pauses game time,
 * plays an open sound and stores the callback that Close will notify. Start fades the background
 * in and starts a linear tween that moves the content from below the window up to a fixed Y, and
 * the tween calls Close when it finishes. Update pauses the scroll while the left mouse button is
 * held and resumes it on release, and Escape closes the window.
 */
using DG.Tweening;
using DrateLix.Time;
using System;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class CreditsWindow : MonoBehaviour
{
    // Private fields
    private Action<string, GameObject> m_stateChanged;

    // Serialized Private fields
    [SerializeField]
    private float m_scrollSpeed;
    [SerializeField]
    private RectTransform m_content;
    [SerializeField]
    private Image m_backgroundImage;
    private Tweener m_scrollTween;
    /// <summary>
    /// Records whether Update paused the tween, so Pause and Play run once per press rather than
    /// every frame.
    /// </summary>
    private bool m_scrollStopped;

    public void StartShow(Action<string, GameObject> action)
    {
        TimeManager.Pause();
        SoundManager.mainAudio.PlaySound("Play_WindowOpen");
        m_stateChanged = action;
    }

    public void Close()
    {
        m_stateChanged?.Invoke("CreditsWindow", gameObject);
        SoundManager.mainAudio.PlaySound("Play_WindowClose");
    }

    private void Start()
    {
        RectTransform rect = transform as RectTransform;
        // The same value is the final Y of the content and the distance used for the duration, so
        // duration = time / m_scrollSpeed; a speed of 100 gives about 70 seconds.
        float time = 7005;
        float speed = time / m_scrollSpeed;

        // Prepare and run tweener
        var startColor = m_backgroundImage.color;
        var endColor = startColor.a;
        startColor.a = 0;
        m_backgroundImage.color = startColor;
        m_backgroundImage.DOFade(endColor, 0.4f);
        // Starts the content one full window height below the anchor, so the scroll begins
        // off-screen.
        m_content.anchoredPosition = new Vector2(0, -rect.rect.height); // set initial position at the bottom
        m_scrollTween = m_content.DOAnchorPosY(time, speed).OnComplete(new TweenCallback(Close));
        m_scrollTween.SetEase(Ease.Linear);

        // Hack to make button work without mouse
        UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(m_backgroundImage.gameObject);
    }

    private void Update()
    {
        // The null check guards frames that run before Start has created the tween.
        if (Input.GetMouseButton(0) && m_scrollTween != null)
        {
            if (!m_scrollStopped)
            {
                m_scrollTween.Pause();
                m_scrollStopped = true;
            }
        }
        else
        {
            if (m_scrollStopped)
            {
                m_scrollTween.Play();
                m_scrollStopped = false;
            }
        }

        if (Input.GetKeyDown(KeyCode.Escape)) { Close(); }
    }
}
