/*
 * Cycles an Image through a sprite array at a fixed interval, restarting from the first frame
 * whenever the sprites are replaced or the component starts.
 */
using UnityEngine;
using UnityEngine.UI;

public class SpriteAnimator : MonoBehaviour
{
    [SerializeField] Image m_output = null;
    [SerializeField] bool m_isWorking = true;
    [SerializeField] Sprite[] m_sprites = null;
    [SerializeField] float m_interval = 0;
    float m_currentInterval = 0;
    int m_currentFrame = 0;

    public void SetSprites(Sprite[] sprites)
    {
        m_sprites = sprites;
        Restart();
    }
    void Start()
    {
        Restart();
    }
    void Restart()
    {
        m_currentInterval = 0;
        m_currentFrame = 0;
        // With no sprites the image is cleared, and with one sprite it is shown without animating;
        // only two or more sprites keep Update running.
        if (m_sprites == null || m_sprites.Length == 0)
        {
            m_output.sprite = null;
            m_isWorking = false;
        }
        else if (m_sprites.Length == 1)
        {
            m_output.sprite = m_sprites[0];
            m_isWorking = false;
        }
        else
            m_isWorking = true;
    }
    // Update is called once per frame
    void Update()
    {
        if (!m_isWorking)
            return;
        m_currentInterval += Time.deltaTime;
        if (m_currentInterval > m_interval)
        {
            // Subtracting keeps the overshoot so the timing stays even. For example, interval 0.1
            // with 0.25 accumulated leaves 0.15, and at most one frame advances per Update.
            m_currentInterval = m_currentInterval - m_interval;
            ++m_currentFrame;
            if (m_currentFrame >= m_sprites.Length)
                m_currentFrame = 0;
            m_output.sprite = m_sprites[m_currentFrame];
        }
    }
}
