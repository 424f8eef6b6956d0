/*
 * Shows one era's name and description, taken from the resolved Manager, using a per-era font and
 * optional header sprite from the serialized visual settings, then calls TimeManager.Pause.
 * Closing is always allowed and plays a close sound.
 */
using DG.Tweening;
using static Era;
using DrateLix.Time;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class EraWindow : Window
{
    [SerializeField] private TMP_Text m_title;
    [SerializeField] private TMP_Text m_description;
    [SerializeField] private Image m_headerImage;
    [SerializeField] private EraVisualSettings m_settings;
    [SerializeField] private Button m_closeButton;
    [SerializeField] private TMP_FontAsset m_defaultFont;
    
    private Manager m_manager;
    
    private void Awake()
    {
        m_closeButton.onClick.AddListener(
            () =>
                {
                    CloseWindow();
                });
        
        // Resolved in Awake, so ShowEra cannot run before this component has woken.
        m_manager = DrateLix.Utilities.DependencyResolver.Get<Manager>();
    }

    public void ShowEra(int era)
    {
        SoundManager.mainAudio.PlaySound("Play_WindowOpen");
        
        var settings = m_manager.GetEra(era);

        m_title.text = settings.name;
        m_description.text = settings.description;
        
        // The era number indexes m_items directly, so it must be a valid index there as well as an
        // era the manager knows.
        var font = m_settings.m_items[era].font;
        if(font == null)
            font = m_defaultFont;
        m_description.font = font;

        var headerSprite = m_settings.m_items[era].windowHeaderSprite;
        // A header sprite takes the title's place: the image is shown and the title text is
        // hidden.
        if(headerSprite != null)
        {
            m_headerImage.enabled = true;
            m_headerImage.sprite = headerSprite;
            m_title.enabled = false;
        }
        else
        {
            m_headerImage.enabled = false;
            m_title.enabled = true;
        }
        
        TimeManager.Pause();
    }

    public override bool ShouldCloseWindow()
    {
        return true;
    }

    public override void WindowStatusChanged(bool isActive)
    {
        
    }

    public override void WindowWillBeClosed()
    {
        SoundManager.mainAudio.PlaySound("Play_WindowClose");
    }
}
