/*
 * Sets a button to one of three states. Setup looks up the inspector-supplied visuals for the
 * state, applies their colors and sprites, and sets the price text and a localized caption. It
 * also stores the action that a click will run.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;
using TMPro;
using System.Collections.Generic;

public class SignButton : MonoBehaviour
{
    [SerializeField] private Button m_button;
    [SerializeField] private Image m_buttonIcon;
    [SerializeField] private Image m_backgroundImage;

    [SerializeField] TMP_Text m_priceLabel;
    [SerializeField] TMP_Text m_captionLabel;

    /// <summary>
    /// Each State may appear at most once here, because InitStateInfos uses Dictionary.Add, which
    /// throws on a repeated key.
    /// </summary>
    [SerializeField] private StateInfo[] m_stateInfoValues;
    private Dictionary<State, StateInfo> m_stateInfos = new Dictionary<State, StateInfo>();

    private Action m_action;

    private void Awake()
    {
        m_button.onClick.AddListener(OnClick);
    }

    private void OnClick()
    {
        // Setup must run before the first click, because the stored action is called without a
        // null check.
        m_action();
    }

    private void InitStateInfos()
    {
        foreach (StateInfo stateInfo in m_stateInfoValues)
        {
            
            m_stateInfos.Add(stateInfo.state, stateInfo);
        }
    }

    public void Setup(State state, string price, Action action)
    {
        // The lookup table is built on the first call. A state with no entry in m_stateInfoValues
        // makes the indexer below throw KeyNotFoundException.
        if (m_stateInfos.Count == 0) InitStateInfos();
        m_action = action;
        m_priceLabel.text = price;
        
        StateInfo stateInfo = m_stateInfos[state];
        
        m_backgroundImage.color = stateInfo.backgroundColor;
        m_backgroundImage.sprite = stateInfo.backgroundImage;
        
        m_priceLabel.color = stateInfo.textColor;
        
        m_buttonIcon.sprite = stateInfo.icon;
        switch (state)
        {
            case State.Blocked:
            // Blocked uses the same caption as Sign and differs only in the visuals from its
            // StateInfo.
            case State.Sign:
                m_captionLabel.text = LocalizationManager.GetLocalized("SIGN_BUTTON_TEXT");
                break;
            case State.Resign:
                m_captionLabel.text = LocalizationManager.GetLocalized("BREAK_BUTTON_TEXT");
                break;
        }
    }

    /// <summary>
    /// Inspector-editable visuals for one state; both colors default to white.
    /// </summary>
    [Serializable]
    private class StateInfo
    {
        public State state;
        public Sprite icon;
        public Sprite backgroundImage;
        public Color textColor = Color.white;
        public Color backgroundColor = Color.white;
    }

    [EnumsAndArrays.EnumValues]
    public enum State
    {
        Sign,
        Blocked,
        Resign
    }
}
