/*
 * Keeps a static stack of helper popups so that only the most recently shown one is active. Hiding
 * a helper removes it from the stack and reactivates the new top. Closing a helper also suppresses
 * it by its GameObject name, after which Show(true) hides it instead of showing it.
 */
using DrateLix;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class InfoHelper : MonoBehaviour
{
    static private List<InfoHelper> m_helpers = new List<InfoHelper>();

    /// <summary>
    /// Empties the static list at subsystem registration, so entries from an earlier play session
    /// do not carry over.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void Init()
    {
        m_helpers.Clear();
    }

    static private void ShowHelper( InfoHelper infoHelper )
    {
        if (m_helpers.Count > 0 )
            m_helpers.Last().gameObject.SetActive( false );

        // Showing the same helper twice adds it twice, and HideHelper's Remove takes out only the
        // first entry.
        m_helpers.Add( infoHelper );
        infoHelper.gameObject.SetActive( true );
    }

    static private void HideHelper( InfoHelper infoHelper )
    {
        infoHelper.gameObject.SetActive( false );

        m_helpers.Remove( infoHelper );
        if (m_helpers.Count > 0)
            m_helpers.Last().gameObject.SetActive( true );
    }

    public void Close()
    {
        SoundManager.mainAudio.PlaySound( "Play_WindowOpen" );
        HideHelper( this );
        // Suppression is keyed on the GameObject name, so every helper that shares that name is
        // suppressed too.
        InfoHelpersSettings.Suppress( gameObject.name );
    }

    public virtual void Show( bool show )
    {
        if ( show && !InfoHelpersSettings.IsSuppressed( gameObject.name ) )
        {
            SoundManager.mainAudio.PlaySound( "Play_UI_Highlight" );
            InfoHelper.ShowHelper( this );
        }
        else
        {
            InfoHelper.HideHelper( this );
        }
    }

    public void Reset()
    {
    }

    public static void Clear()
    {
        m_helpers.Clear();
    }
}
