/*
 * Fallback info panel for actors with no specific layout: it requests the left panel and default
 * widths (-1) and shows no content, and its update and subscription hooks do nothing.
 */
using UnityEngine;
using TMPro;
using DependencyResolver = DrateLix.Utilities.DependencyResolver;

public class NoLayoutInfoPanel : MonoBehaviour, ObjectWindow.IActorInfoPanel
{

    public ObjectWindow objectWindow { get; set; }

    public bool ShouldShowLeftPanel(out float overridenWidth)
    {
        overridenWidth = -1.0f;
        return true;
    }

    public float GetRightPanelWidth()
    {
        return -1f;
    }

    public void ShowInfoForActor(Actor actor)
    {
        UpdatePanel();
    }
    
    public void SubscribeForUpdate()
    {
    }

    public void UnsubscribeFromUpdate()
    {
    }

    public void UpdatePanel()
    {
       
    }

    public void ParentWindowActiveStatusChanged(bool active)
    {
    }

}
