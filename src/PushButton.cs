/*
 * A toggle-style button: its pushed state chooses between m_pushedSprite and the image's own
 * sprite, and an on or off sound plays each time the state is assigned.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;

public class PushButton : MonoBehaviour, IPushButton
{
    [SerializeField] private Image m_image;
    [SerializeField] private Sprite m_pushedSprite;

    private bool m_pushed;
    public bool pushed
    {
        get => m_pushed;
        // Every assignment plays a sound, even when the value does not change.
        set
        {                        
            m_pushed = value;
            if (m_pushed)
            {
                SoundManager.PlaySoundSafe("Play_On");
                m_image.overrideSprite = m_pushedSprite;
            }
            else
            {
                SoundManager.PlaySoundSafe("Play_Off");
                m_image.overrideSprite = null;
            }
        }
    }

    /// <summary>
    /// Inverse view of pushed, so setting it also swaps the sprite and plays the matching sound.
    /// </summary>
    public bool unpushed
    {
        get => !pushed;
        set => pushed = !value;
    }

    /// <summary>
    /// Reapplies the sprite for the current state on each focus change, without playing a sound.
    /// </summary>
    private void OnApplicationFocus(bool focus)
    {
        if (m_pushed)
        {
            m_image.overrideSprite = m_pushedSprite;
        }
        else
        {
            m_image.overrideSprite = null;
        }
    }
}
