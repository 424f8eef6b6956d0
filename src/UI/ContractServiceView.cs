/*
 * Shows one service slot on a contract: the icon comes from the service type, Show sets which
 * images and the income label are visible for a state, and SetAvailability fades the images and
 * sets the tooltip text.
 */
using UnityEngine.UI;
using UnityEngine;
using UnityEngine.EventSystems;

namespace UI
{
    public class ContractServiceView : MonoBehaviour
    {
        /// <summary>
        /// Values are single bits, but Show compares whole values and handles only NotNeeded,
        /// Required and Optional; any other value leaves the images as they were.
        /// </summary>
        public enum State
        {
            NotNeeded = 1 << 0,
            Required  = 1 << 1,
            Requested = 1 << 2,
            Optional  = 1 << 3,
            
            Available = 1 << 4
        }

        public CombinedServiceType type;

        [SerializeField] Image    m_background;
        [SerializeField] Image    m_icon;
        [SerializeField] Text     m_income;
        [SerializeField] ToolTipDescription m_toolTip;

        [SerializeField] EnumValuesSpriteListObject m_serviceSettings;

        void Awake()
        {
            // Loads the icon for the type set on the component before any update arrives.
            m_icon.sprite = m_serviceSettings.GetSpriteForEnumValue((int)type);
        }

        /// <summary>
        /// Reloads the sprite only when the type really changes.
        /// </summary>
        public void UpdateTypeIfNeeded(CombinedServiceType newType)
        {
            if(type != newType)
            {
                type = newType;
                m_icon.sprite = m_serviceSettings.GetSpriteForEnumValue((int)type);
            }
        }

        public void Show(State state, float income)
        {
            switch(state)
            {
                case State.NotNeeded:
                    m_background.enabled = false;
                    m_icon      .enabled = false;
                    break;

                case State.Required:
                    m_background.enabled = true;
                    m_icon      .enabled = true;
                    break;

                case State.Optional:
                    m_icon      .enabled = true;
                    m_background.enabled = false;
                    break;
            }

            // The income label is optional; it is hidden only for NotNeeded and its text is set in
            // every state.
            if(m_income != null)
            {
                m_income.enabled = !(state == State.NotNeeded);
                m_income.text    = StringFormatHelper.ConvertToMoneyFormat(income, 2);
            }
        }

        /// <summary>
        /// Unavailable services fade both icon and background to alpha 0.4; available ones return
        /// to full opacity. The reason becomes the tooltip title.
        /// </summary>
        public void SetAvailability(bool available, string reason)
        {

            {
                var color = m_icon.color;
                color.a = available ? 1.0f : 0.4f;
                m_icon.color = color;
            }

            {
                var color = m_background.color;
                color.a = available ? 1.0f : 0.4f;
                m_background.color = color;
            }

            m_toolTip.title = reason;
        }
    }
}
