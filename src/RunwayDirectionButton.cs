/*
 * Button that shows one runway direction and swaps between a selected and a default look. Awake
 * records the look set in the inspector, Select applies the serialized selected sprites and
 * colours, and Deselect restores the recorded ones. Awake must therefore run before the first
 * SetActive call.
 */
using DrateLix;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class RunwayDirectionButton : MonoBehaviour
{
    public DrateLix.Game.Buildings.NewRunWay.Direction direction;

    public Button button;
    [SerializeField] private Image m_background = null;
    [SerializeField] private Image m_dotIcon = null;
    [SerializeField] private Image m_directionIcon = null;
    [SerializeField] private TMP_Text m_text = null;

    [SerializeField] private Sprite m_selectedBackground = null;
    [SerializeField] private Sprite m_selectedDot = null;
    [SerializeField] private Color m_selectedDirectionColor;
    [SerializeField] private Color m_selectedTextColor;

    /// <summary>
    /// Captured in Awake, so restoring these returns deselection to the design-time appearance.
    /// </summary>
    private Sprite m_defaultBackground;
    private Color m_defaultDirectionColor;
    private Sprite m_defaultDot;
    private Color m_defaultTextColor;

    private void Awake()
    {
        m_defaultBackground = m_background.sprite;
        m_defaultTextColor = m_text.color;
        m_defaultDirectionColor = m_directionIcon.color;
        m_defaultDot = m_dotIcon.sprite;
    }

    public void SetActive(bool active)
    {
        if (active)
        {
            Select();
        }
        else
        {
            Deselect();
        }
    }

    private void Select()
    {
        // The sound plays on every SetActive(true), even when the button is already selected.
        SoundManager.mainAudio.PlaySound("Play_WindowOpen");
        m_background.sprite = m_selectedBackground;
        m_text.color = m_selectedTextColor;
        m_directionIcon.color = m_selectedDirectionColor;
        m_dotIcon.sprite = m_selectedDot;
    }

    private void Deselect()
    {
        m_background.sprite = m_defaultBackground;
        m_text.color = m_defaultTextColor;
        m_directionIcon.color = m_defaultDirectionColor;
        m_dotIcon.sprite = m_defaultDot;
    }
}
