/*
 * Plays the win screen. On enable, it resets the billboard to its start position, slides it to
 * m_endY along the appear curve, plays the audio and waits for the clip's length, then fades the
 * image to m_fadeStrength. A click slides the billboard back to its start height along the
 * disappear curve and quits the application when that tween completes.
 */
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;

public class WinWindow : MonoBehaviour
{
    [SerializeField]
    private AudioSource m_audio;

    [SerializeField]
    private RectTransform m_billboard;
    [SerializeField]
    private Image m_billboardImage;
    [SerializeField]
    private Vector2 m_billboardStartPosition;
    [SerializeField]
    private float m_endY;
    [SerializeField]
    private float m_fadeStrength;
    [SerializeField]
    private float m_fadeDuration;
    [SerializeField]
    private float m_appearDuration;

    [SerializeField]
    private AnimationCurve m_appearCurve;
    [SerializeField]
    private AnimationCurve m_disappearCurve;

    private void OnEnable()
    {
        m_billboard.anchoredPosition = m_billboardStartPosition;
        var appearSequence = DOTween.Sequence();

        appearSequence.Append(m_billboard.DOAnchorPosY(m_endY, m_appearDuration).SetEase(m_appearCurve));
        appearSequence.AppendCallback(() => m_audio.Play());
        // The wait matches the clip length so the fade begins after the sound ends. This needs a
        // clip assigned.
        appearSequence.AppendInterval(m_audio.clip.length);
        appearSequence.Append(m_billboardImage.DOFade(m_fadeStrength, m_fadeDuration));
    }

    private void OnDisable()
    {
    }

    public void OnClicked()
    {
        // The exit slide reuses the appear duration. Application.Quit has no effect in the editor.
        m_billboard.DOAnchorPosY(m_billboardStartPosition.y, m_appearDuration).SetEase(m_disappearCurve).OnComplete(() => QuitGame());
    }

    private void QuitGame()
    {
        Application.Quit();
    }
}
