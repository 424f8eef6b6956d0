/*
 * A tooltip that follows the mouse each frame while shown and flips its pivot to stay on the
 * canvas. Show sets the text and displays it either at once or after a delay. ShowInstant displays
 * a message for a set time and then puts back the earlier text. Hide cancels a pending delay and
 * parks the window off screen.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace UI
{

    public class ToolTipWindow : MonoBehaviour
    {
        [SerializeField]
        TMP_Text m_text;
        [SerializeField]
        RectTransform m_transform;
        [SerializeField]
        Canvas m_canvas;
        [SerializeField]
        float m_delay;
        [SerializeField]
        float m_width;
        [SerializeField]
        float m_maxLength;

        /// <summary>
        /// m_duration stays at or below zero except while an instant message is counting down.
        /// </summary>
        bool showingInstantToolTip => m_duration > 0;
        float m_duration = -1;
        string m_message;

        bool m_shown;

        public void Show( string message, float? delay = null )
        {
            if( !Cursor.visible )
            {
                return;
            }

            if( message == null ) return;

            if( delay != null )
            {
                StartCoroutine( StartShow( delay ) );
            }
            else
            {
                m_shown = true;
            }
            m_text.text = message;
            // Long single-line messages get the fixed width m_width so they wrap; shorter or
            // multi-line ones use -1, letting the layout size them to their content.
            if( ( message.Length > m_maxLength ) && !message.Contains( "\n" ) )
            {
                var preset = m_text.GetComponent<LayoutElement>();
                preset.preferredWidth = m_width;
            }
            else
            {
                var preset = m_text.GetComponent<LayoutElement>();
                preset.preferredWidth = -1;
            }
        }

        public void ShowInstant( string message, float duration )
        {
            // Only the first of overlapping instant calls saves the previous text, so the restore
            // goes back to the text from before any of them.
            if( !showingInstantToolTip ) 
            { 
                m_message = m_text.text; 
            }
            Show( message );
            m_duration = duration;
        }
            
        public void Hide()
        {
            StopAllCoroutines();
            m_shown = false;
            // The window is not disabled, just moved far outside the canvas.
            m_transform.anchoredPosition = new Vector2( 10000, 10000 );
        }


        void Awake()
        {
            m_shown = false;
        }

        IEnumerator StartShow( float? overridedDelay = null )
        {
            var delay = overridedDelay ?? m_delay;
            yield return new WaitForSeconds( delay );
            m_shown = true;
        }

        // Update is called once per frame
        void Update()
        {
            if( m_shown )
            {
                Vector2 pos;
                RectTransformUtility.ScreenPointToLocalPointInRectangle( m_canvas.transform as RectTransform, Input.mousePosition, null, out pos );
                var cSize = ( m_canvas.transform as RectTransform ).rect.size;
                Vector2 tSize = m_transform.rect.size;

                // With the canvas pivot at its centre, this is the space between the cursor and
                // the right edge. For example, with width 1920, pos.x 800 and tooltip width 300,
                // 960 - 800 = 160 < 300, so pivot x becomes 1 and the tooltip extends left of the
                // cursor.
                bool useLeft = cSize.x / 2 - pos.x > tSize.x;
                bool useTop = cSize.y / 2 - pos.y > tSize.y;

                float pivX = ( useLeft ) ? 0 : 1;
                float pivY = ( useTop ) ? 0 : 1;
                m_transform.pivot = new Vector2( pivX, pivY );

                m_transform.localPosition = pos;

                if( m_duration > 0 )
                {
                    // The countdown advances only while the tooltip is shown.
                    m_duration -= Time.deltaTime;
                    if( m_duration <= 0 && !string.IsNullOrEmpty( m_message ) )
                    {
                        Show( m_message );
                        m_message = string.Empty;
                    }
                }
            }
        }
    }
}
