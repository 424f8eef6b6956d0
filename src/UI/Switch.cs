/*
 * Drives a two-position toggle in which each state maps to a knob x-position and a background
 * color. These are applied either instantly or as DOTween animations using the configured curves.
 * A click plays a sound for the settled states and asks the delegate which state comes next,
 * animating only when the answer differs; without a delegate it logs a warning and falls back to
 * plain toggling.
 */
using UnityEngine;
using UnityEngine.UI;

using DG.Tweening;



namespace UI
{
    /// <summary>
    /// Two-positional switch consisting of the sliding button and this script is just changing between
    /// two states and animated changes of switcher's position and color of the backlight.
    /// </summary>
    public class Switch : MonoBehaviour
    {
        #region Public Enums

        public enum State
        {
            /// <summary>
            /// The two Switching states share the color m_colorSwitching and use the same positions
            /// as On and Off respectively.
            /// </summary>
            On, Off, SwitchingOff, SwitchingOn
        }

        #endregion

        #region Function Delegates

        /// <summary>
        /// Receives the current state and returns the state to move to; returning the same state
        /// leaves the switch untouched.
        /// </summary>
        public delegate State StateChangedExternally( State oldState );

        #endregion

        #region SerializeField Members

        [SerializeField]
        private Image m_coloredButtonPart;

        [SerializeField]
        private RectTransform m_buttonPosition;

        /// <summary>
        /// m_start is the knob x-position for On and SwitchingOn, and m_end is used for the other
        /// states; m_duration is the length of both tweens.
        /// </summary>
        [SerializeField]
        private float m_start, m_end, m_duration;

        [SerializeField]
        private Color m_colorOn, m_colorOff, m_colorSwitching;

        [SerializeField]
        private AnimationCurve m_positionEase, m_colorEase;

        #endregion

        #region Core Members

        private StateChangedExternally m_delegate;
        private State m_state;

        public void SetDelegate( StateChangedExternally dlg )
        {
            m_delegate = dlg;
        }

        public void SetState( State newState, bool withAnimation = false )
        {
            // The state is stored before any animation starts, so a second click during a tween
            // already sees the new state.
            m_state                   = newState;
            float duration            = m_duration;
            float nextPos             = GetPositionFromState( newState );
            Color nextColor           = GetColorFromState( newState );
            RectTransform buttonTrans = m_buttonPosition;
            Image coloredButton       = m_coloredButtonPart;
            AnimationCurve positionC  = m_positionEase;
            AnimationCurve colorC     = m_colorEase;

            if( withAnimation )
            {
                // Only the x anchor is tweened; position and color run in parallel over the same
                // duration.
                buttonTrans.DOAnchorPosX( nextPos, duration )
                          .SetEase( positionC );
                coloredButton.DOColor( nextColor, duration )
                             .SetEase( colorC );
            }
            else
            {
                buttonTrans.anchoredPosition = new Vector2( nextPos, buttonTrans.anchoredPosition.y );
                coloredButton.color          = nextColor;
            }
        }

        public static State SimpleSwitcher( State oldState )
        {
            switch( oldState )
            {
                case State.Off:
                    return State.On;

                case State.On:
                    return State.Off;

                case State.SwitchingOff:
                    return State.SwitchingOn;

                case State.SwitchingOn:
                    return State.SwitchingOff;
            }

            // Only reached for a value outside the four declared members.
            return State.SwitchingOn;
        }

        #endregion

        #region Helpers

        private Color GetColorFromState( State newState )
        {
            // Falls back to the On color for any value not handled below.
            Color nextColor = m_colorOn;

            switch( newState )
            {
                case State.On:
                    nextColor = m_colorOn;
                    break;
                case State.Off:
                    nextColor = m_colorOff;
                    break;
                case State.SwitchingOff:
                    nextColor = m_colorSwitching;
                    break;
                case State.SwitchingOn:
                    nextColor = m_colorSwitching;
                    break;
            }

            return nextColor;
        }

        private float GetPositionFromState( State newState )
        {
            switch( newState )
            {
                case State.On:
                case State.SwitchingOn:
                    return m_start;
            }

            return m_end;
        }

        #endregion

        #region Public Members

        public void OnClick()
        {
            State newState;
            if( m_delegate == null )
            {
                Debug.LogWarning( "m_delegate shouldn't be null" );
                // Without a delegate the switch still toggles and always animates, but plays no
                // sound.
                newState = SimpleSwitcher( m_state );
                SetState( newState, true );
                return;
            }

            // Sounds are played only from the settled On and Off states, chosen by the state
            // before the click.
            if( m_state == State.Off )
            {
                SoundManager.mainAudio.PlaySound( "Play_Off" );
            }
            else if( m_state == State.On )
            {
                SoundManager.mainAudio.PlaySound( "Play_On" );
            }

            newState = m_delegate( m_state );
            // Skipping an unchanged state avoids restarting tweens toward an identical target.
            if( newState != m_state )
            {
                SetState( newState, true );
            }
        }

        #endregion
    }
}
