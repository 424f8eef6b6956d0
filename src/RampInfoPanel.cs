/*
 * Shows the flight id and airline logo of the airliner parked at a ramp, and hides the whole panel
 * while the ramp is empty. It has no subscriptions, so it changes only when the window calls
 * UpdatePanel.
 */
using System;
using UnityEngine;
using DrateLix;
using DrateLix.Utilities;
using TMPro;
using DrateLix.Airliners;
using DrateLix.Game.Buildings;
using DrateLix.Game.Staff;
using UnityEngine.Assertions;
using UnityEngine.UI;

public class RampInfoPanel : MonoBehaviour, ObjectWindow.IActorInfoPanel
{
    [SerializeField] private TMP_Text m_flightId;
    [SerializeField] private Image m_airlineLogo;
    [SerializeField] private AirlineVisualSettings m_airlinesIcons;
    
    DrateLix.Game.Buildings.AirlinerParking m_ramp;
    public bool ShouldShowLeftPanel()
    {
        return true;
    }

    #region IActorInfoPanel implementation

    public ObjectWindow objectWindow { get; set; }

    public bool ShouldShowLeftPanel(out float overridenWidth)
    {
        overridenWidth = -1f;
        return true;
    }

    public float GetRightPanelWidth()
    {
        return -1f;
    }

    /// <summary>
    /// Non-ramp actors are logged as errors and leave the panel unchanged.
    /// </summary>
    public void ShowInfoForActor(Actor actor)
    {
        m_ramp = actor as DrateLix.Game.Buildings.AirlinerParking;
        if (m_ramp == null)
        {
            Debug.LogError("it is not a ramp");
            return;
        }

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
        ShowAirliner(m_ramp.airliner);
    }

    #endregion

    public void ParentWindowActiveStatusChanged(bool active)
    {
    }
    
    /// <summary>
    /// Empty means the panel's own GameObject is deactivated, not blanked.
    /// </summary>
    private void ShowEmpty()
    {
       this.gameObject.SetActive(false);
    }
 
    private void ShowAirliner(Airliner airliner)
    {
        if(airliner == null)
        {
            ShowEmpty();
            return;
        }
        
        string airlineName = airliner.entity.airline;
        
        // The logo is matched by exact airline name among the visual settings items.
        AirlineVisualSettings.Item result = Array.Find(m_airlinesIcons.m_items, x => x.name == airlineName);
        m_airlineLogo.sprite = result.logo;
        m_flightId.text = airliner.flightName;
        
        this.gameObject.SetActive(true);
    }
}
