/*
 * One row in the ramp panel for a single service type. It holds the linked facility, toggles the
 * go-to button and link icon, and forwards pointer enter and exit to the handler the panel
 * supplies.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class FacilityLinkerView : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    public CombinedServiceType type;

    [SerializeField] private Button m_goto;
    [SerializeField] private Button m_linkButton;

    [SerializeField] private Sprite[] linkSprites;

    private Action<FacilityLinkerView, bool> m_pointerHandler;
    public ILinkedObject connectedObject;

    /// <summary>
    /// A null handler hides the whole row. linkSprites needs at least two entries: index 0 for
    /// unlinked and index 1 for linked.
    /// </summary>
    public void SetConnectedObject( ILinkedObject linkedObject, Action<FacilityLinkerView,bool> pointerHandler )
    {
        m_pointerHandler = pointerHandler;
        
        connectedObject = linkedObject;
        gameObject.SetActive( pointerHandler != null );

        m_goto.gameObject.SetActive( linkedObject != null );
        SetLinkSprite( linkSprites[linkedObject == null ? 0 : 1] );
    }

    private void SetLinkSprite( Sprite sprite )
    {
        m_linkButton.image.sprite = sprite;
    }

    /// <summary>
    /// With no handler set, hovering does nothing.
    /// </summary>
    public void OnPointerEnter( PointerEventData eventData )
    {
        m_pointerHandler?.Invoke( this, true );
    }
    
    public void OnPointerExit( PointerEventData eventData )
    {
        m_pointerHandler?.Invoke( this, false );
    }
}
