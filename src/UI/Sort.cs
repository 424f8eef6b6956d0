/*
 * Sort buttons forward clicks to a delegate, which advances that field's sort state, and then show
 * an icon for the state the delegate reports back. Sort holds one field's state and applies an
 * ascending or descending ordering function, or none, to a sequence.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TypeReferences;

namespace UI
{
    public class SortButton : MonoBehaviour, IPointerClickHandler
    {
        [SerializeField]
        Image m_stateIcon;

        /// <summary>
        /// Restricted in the Inspector to types marked with SortEnum; getEnumType exposes the
        /// chosen type.
        /// </summary>
        [SerializeField]
        [TypeReferences.TypeHasAttribute( typeof( SortEnum ) )]
        ClassTypeReference m_refEnum;

        /// <summary>
        /// Integer value of the enum member this button sorts by; it is the key passed to the
        /// delegate.
        /// </summary>
        [SerializeField]
        [HideInInspector]
        public int field;

        [SerializeField]
        Sprite m_ascending;

        [SerializeField]
        Sprite m_descending;


        public interface IDelegate
        {
            Type enumType { get; }
            void SortingPressed( int val );
            State GetState( int val );
        }

        IDelegate m_listener;
        public void SetDelegate( IDelegate dlg )
        {
            m_listener = dlg;
        }

        public enum State
        {
            NoSort,
            Ascending,
            Descending
        }

        public Type getEnumType
        {
            get
            {
                if( m_refEnum != null )
                {
                    return m_refEnum.Type;
                }
                return null;
            }
        }

        /// <summary>
        /// Nothing happens until SetDelegate has been called. The delegate must process the press
        /// before GetState is asked, so the icon shows the state after the change.
        /// </summary>
        public void OnPointerClick( PointerEventData eventData )
        {
            if( m_listener != null )
            {
                m_listener.SortingPressed( field );
                State newState = m_listener.GetState( field );
                SetState( newState );
            }
        }

        void SetState( State newState )
        {
            switch( newState )
            {
                case State.NoSort:
                    // No ordering means no icon; the sprite is left as it was.
                    m_stateIcon.enabled = false;
                    break;
                    
                case State.Ascending:
                    m_stateIcon.enabled = true;
                    m_stateIcon.sprite = m_ascending;
                    break;
                    
                case State.Descending:
                    m_stateIcon.enabled = true;
                    m_stateIcon.sprite = m_descending;
                    break;
            }
        }
    }


    public class SortEnum : Attribute
    {

    }

    public class Sort<T,U> : ISequenceChanger<T>
    {
        private U m_field;
        private SortFunction m_ascending;
        private SortFunction m_descending;
        private SortButton.State m_state;
        public SortButton.State state
        {
            get { return m_state; }
        }


        public U field
        {
            get
            {
                return m_field;
            }
        }

        public Sort(U field, SortFunction ascending, SortFunction descending)
        {
            m_field = field;
            m_ascending = ascending;
            m_descending = descending;
        }

        public void NextState()
        {
            // Cycles NoSort, Ascending, Descending, then back to NoSort by stepping the enum's
            // underlying value, which relies on the members being declared in that order.
            m_state = (m_state == SortButton.State.Descending) ? SortButton.State.NoSort : m_state + 1;
        }

        public delegate IEnumerable<T> SortFunction( IEnumerable<T> src );

        /// <summary>
        /// In NoSort the source is returned unchanged, so a sorter that has cycled back to NoSort
        /// can stay in a pipeline without effect.
        /// </summary>
        public IEnumerable<T> Apply( IEnumerable<T> source )
        {
            switch( m_state )
            {
                case SortButton.State.Ascending:
                    return m_ascending( source );
                    
                case SortButton.State.Descending:
                    return m_descending( source );

                default:
                    return source;
            }
        }
    }
}
