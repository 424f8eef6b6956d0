/*
 * Shows and hides a shared tooltip with this element's title while the pointer is over it, and
 * reports hover and click to optional callbacks. The controller is looked up once on first use and
 * then cached.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using DrateLix.Utilities;

namespace UI
{
    public class ToolTipDescription : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
    {
        [HideInInspector]
        public string defaultTitle = null;

        [TextArea( 3, 10 ), SerializeField]
        private string m_title;
        private UIController m_controllerLazy;
        private UIController m_controller => ( m_controllerLazy == null ) ? ( m_controllerLazy = DependencyResolver.Get<UIController>( true ) ) : m_controllerLazy;

        public string title
        {
            get
            {
                return m_title;
            }
            set
            {
                m_title = value;
            }
        }

        void Awake()
        {
            // Captures the serialized title before any runtime change made through the title
            // property.
            defaultTitle = m_title;
        }


        public System.Action<ToolTipDescription> willAppearDelegate;
        public System.Action<ToolTipDescription> willDisappearDelegate;
        public System.Action wasPressed;

        public void OnPointerEnter( PointerEventData eventData )
        {
            // The callback runs before the title check, so it can set a title that is then shown
            // immediately; an empty title shows nothing.
            willAppearDelegate?.Invoke( this );

            if( !string.IsNullOrEmpty( m_title ) )
            {
                m_controller.ShowToolTip( m_title, 0f );
            }
        }

        public void OnPointerExit( PointerEventData eventData )
        {
            // Hiding is skipped for an empty title, matching the enter path.
            willDisappearDelegate?.Invoke( this );
            if( !string.IsNullOrEmpty( m_title ) )
            {
                m_controller.HideToolTip();
            }
        }

        public void OnPointerClick( PointerEventData eventData )
        {
            wasPressed?.Invoke();
        }
    }
}
