/*
 * Keeps an on/off state and applies it to lists of objects, sprites, colors and canvas-group
 * alphas. The state either follows a Toggle's value or is driven by calls to Toggle and SetState.
 * Start applies the initial state with force, because m_state begins false and SetState otherwise
 * skips unchanged states.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public class ToggleButtonHelper : MonoBehaviour
{
    public enum Listener
    {
        None,
        Toggle,
        Button
    }


    [Header("Listen to")]
    [SerializeField] Listener m_listenerType = Listener.None;
    [SerializeField] Button m_buttonToListen = null;
    [SerializeField] Toggle m_toggleToListen = null;

    [SerializeField] bool m_defaultState = true;

    [Header("Properties aplied if on")]
    [SerializeField] GameObjectEnablePair[] m_gameObjects = null;
    [SerializeField] ImageSpritePair[] m_sprites = null;
    [SerializeField] ImageColorPair[] m_colors = null;
    [SerializeField] CanvasGroupPair[] m_alphas = null;

    bool m_state = false;

    [Serializable]
    public class GameObjectEnablePair
    {
        public GameObject gameObject;
        public bool enabledIfOn;
    }
    [Serializable]
    public class ImageSpritePair
    {
        public Image image;
        public Sprite spriteOn;
        public Sprite spriteOff;
    }

    [Serializable]
    public class ImageColorPair
    {
        public Image image;
        public Color colorOn;
        public Color colorOff;
    }

    [Serializable]
    public class CanvasGroupPair
    {
        public CanvasGroup group;
        public float alphaOn;
        public float alphaOff;
    }

    void Awake()
    {
        if (m_listenerType == Listener.Toggle)
        {
            // Registered in Awake so changes to the toggle are followed from before Start applies
            // its initial value.
            m_toggleToListen.onValueChanged.AddListener(x =>
            {
                SetState(x, false);
            });
        }
    }
    void Start()
    {
        if (m_listenerType == Listener.Toggle)
        {
            // A listened-to toggle's current value takes precedence over m_defaultState.
            SetState(m_toggleToListen.isOn, true);
        }
        else
        {
            SetState(m_defaultState, true);
        }
    }

    public void Toggle()
    {
        SetState(!m_state, false);
    }

    public void SetState(bool newState, bool force = false)
    {
        if (m_state != newState || force)
        {
            m_state = newState;

            // Array.ForEach throws ArgumentNullException for a null array, so all four lists must
            // be assigned, even if empty.
            Array.ForEach(m_gameObjects, x =>
            {
                // An object is active when the state matches enabledIfOn, so an entry with false
                // shows only while the state is off.
                x.gameObject.SetActive(m_state == x.enabledIfOn);
            });
            Array.ForEach(m_sprites, x =>
            {
                x.image.sprite = m_state ? x.spriteOn : x.spriteOff;
            });
            Array.ForEach(m_colors, x =>
            {
                x.image.color = m_state ? x.colorOn : x.colorOff;
            });
            Array.ForEach(m_alphas, x =>
            {
                x.group.alpha = m_state ? x.alphaOn : x.alphaOff;
            });
        }
    }
}
