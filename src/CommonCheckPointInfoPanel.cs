/*
 * Info panel for check points that only checks the actor's type. An actor that is not a check
 * point logs an error; any check point leads to ShowEmpty. The update hooks do nothing.
 */
using UnityEngine;
using DrateLix.Utilities;
using DrateLix.Game;

public class CommonCheckPointInfoPanel : MonoBehaviour, ObjectWindow.IActorInfoPanel
{

    [SerializeField] private AirlineVisualSettings m_airlinesIcons;
    FlightDispatcherManager m_flightsDispatcherManager;

    private void Awake()
    {
        m_flightsDispatcherManager = DependencyResolver.Get<FlightDispatcherManager>(true);
    }

#region IActorInfoPanel implementation

    public ObjectWindow objectWindow
    {
        get;
        set;
    }

    public bool ShouldShowLeftPanel(out float overridenWidth)
    {
        overridenWidth = -1;
        return true;
    }

    public float GetRightPanelWidth()
    {
        return -1;
    }

    public void ShowInfoForActor(Actor actor)
    {
        // The cast gives null for actors that are not CheckPoint, and the error branch below
        // handles that case.
        var checkPoint = actor as CheckPoint;

        if(checkPoint == null)
        {
            Debug.LogError("wrong checkPoint");
            return;
        }

        ShowEmpty();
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

    #endregion

    private void ShowEmpty()
    {
        
    }

}
