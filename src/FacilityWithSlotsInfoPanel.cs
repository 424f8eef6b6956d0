/*
 * An inert actor info panel: it asks for no left panel, reports -1 for both widths, and every
 * other member does nothing.
 */
using UnityEngine;

public class FacilityWithSlotsInfoPanel : MonoBehaviour, ObjectWindow.IActorInfoPanel
{
    public ObjectWindow objectWindow
    {
        get; set;
    }

    public float GetRightPanelWidth()
    {
        return -1f;
    }

    public void ParentWindowActiveStatusChanged(bool active)
    {
    }

    public bool ShouldShowLeftPanel(out float overridenWidth)
    {
        overridenWidth = -1f;
        return false;
    }

    public void ShowInfoForActor(Actor checkPoint)
    {
        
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
}
