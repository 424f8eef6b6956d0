/*
 * Displays one era as a selectable icon; Show sets the sprite, enables or disables it, and reports
 * the era name to a callback when clicked.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public class EraView : MonoBehaviour
{
    [SerializeField] private Image m_icon;
    [SerializeField] private Image m_frame;
    [SerializeField] private Button m_button;
    [SerializeField] private EraVisualSettings m_settings;

    public string eraName { get; private set; }

    public bool selected
    {
        get => m_frame.gameObject.activeInHierarchy;
        set => m_frame.gameObject.SetActive(value);
    }

    public bool interactable
    {
        get => m_button.interactable;
        set => m_button.interactable = value;
    }

    public void Show(Era.Settings era, Action<string> onEraChoosen, bool enabled)
    {
        // The era number, cast to int, indexes the visual settings list, so each number must be a
        // valid index there.
        var currentEra = m_settings.m_items[(int)era.number];
        
        m_icon.sprite = currentEra.windowHeaderSprite;
        m_button.interactable = enabled;
        this.eraName = era.name;
        
        // The listener captures era.name, so the callback receives the name and not the view.
        m_button.onClick.AddListener(() => onEraChoosen(era.name));
    }
}
