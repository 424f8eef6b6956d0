/*
 * Adapts a window GameObject to WindowManager.IWindow. StartShow stores the manager's callback,
 * and every close path reports the window's name and GameObject through it. An optional Window
 * component in m_windowDelegate can refuse a non-forced close, is told before closing and when
 * selection changes, and has its own CloseWindow routed to the same callback from Awake.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;

public class SimpleWindow : MonoBehaviour, WindowManager.IWindow
{
    [SerializeField] private Image m_selectableImage;
    [SerializeField] private Sprite m_selectedSprite;
    [SerializeField] private Sprite m_deselectedSprite;
    [SerializeField] Window m_windowDelegate;

    [SerializeField] private WindowManager.Type m_type = WindowManager.Type.Modal;

    private Action<string, GameObject> m_stateChanged;

    private void Awake()
    {
        if (m_windowDelegate != null)
        {
            // The lambda reads m_stateChanged when it runs, so Window.CloseWindow reports through
            // whatever callback StartShow stores later.
            m_windowDelegate.m_closeDelegate = () => { m_stateChanged?.Invoke(windowName, gameObject); };
        }
    }

    public void Close()
    {
        TryClose(false);
    }
    public string windowName { get; set; }
    public virtual bool isPinned { get; set; }
    public WindowManager.Type type => m_type;

    /// <summary>
    /// The close sound plays on every call, even when the delegate refuses the close. force skips
    /// ShouldCloseWindow but still calls WindowWillBeClosed.
    /// </summary>
    public void TryClose(bool force)
    {
        SoundManager.PlaySoundSafe("Play_WindowClose");
        if (m_windowDelegate != null)
        {
            if (force || m_windowDelegate.ShouldCloseWindow())
            {
                m_windowDelegate.WindowWillBeClosed();
                m_stateChanged?.Invoke(windowName, gameObject);
            }
        }
        else
        {
            // Without a delegate, a close is never refused.
            m_stateChanged?.Invoke(windowName, gameObject);
        }
    }

    public void Deselect()
    {
        if (m_selectableImage != null)
        {
            m_selectableImage.sprite = m_deselectedSprite;
        }
        if (m_windowDelegate != null)
        {
            m_windowDelegate.WindowStatusChanged(false);
        }
    }

    public void Select()
    {
        if (m_selectableImage != null)
        {
            m_selectableImage.sprite = m_selectedSprite;
        }
        if (m_windowDelegate != null)
        {
            m_windowDelegate.WindowStatusChanged(true);
        }
    }

    public void StartShow(Action<string, GameObject> action)
    {
        SoundManager.PlaySoundSafe("Play_WindowOpen");
        // Until this runs the callback is null, and closing only plays the sound.
        m_stateChanged = action;
    }
    public RectTransform GetRect()
    {
        return transform as RectTransform;
    }
}
