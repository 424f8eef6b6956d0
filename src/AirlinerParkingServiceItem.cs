/*
 * Displays one airliner service's icon and progress fill, and is visible only while that service
 * is partly done. Setup picks the icon for the service's combined type and registers for game
 * updates only when a sprite exists. Each update then refreshes the item at most once per half
 * minute of TimeManager time.
 */
using System;
using System.Collections.Generic;
using DrateLix.Game.Staff;
using DrateLix.Time;
using DrateLix.Utilities;
using UnityEngine;
using UnityEngine.UI;

public class AirlinerParkingServiceItem : MonoBehaviour, IGameUpdate
{
    [SerializeField]
    private Image m_serviceIcon;
    [SerializeField]
    private Image m_progress;
    [SerializeField]
    private GameObject m_progressIconParent;
    [SerializeField]
    private EnumValuesSpriteListObject m_serviceIcons;

    private IAirlinerService m_service;

    /// <summary>
    /// Starts at DateTime's default value, so the first UpdateView normally refreshes at once.
    /// </summary>
    private DateTime m_nextDataUpdate;
    private void OnDestroy()
    {
        ObserversManager<IGameUpdate>.Remove(this);
    }


    public void Setup(IAirlinerService service)
    {
        m_service = service;

        // Hidden until a refresh sees progress strictly between 0 and 1. Without a sprite the item
        // is never registered, so it stays hidden.
        gameObject.SetActive(false);
        m_serviceIcon.sprite = m_serviceIcons.GetSpriteForEnumValue((int)ServicesManager.GetCombined(service.serviceType));

        if (m_serviceIcon.sprite != null)
        { 	
	        ObserversManager<IGameUpdate>.Add(this);
	        UpdateView();
        }
    }

    public void GameUpdate()
    {
        UpdateView();
    }
    
    private void UpdateView()
    {
        if (m_service != null && m_nextDataUpdate < TimeManager.Now)
        {
            m_progress.fillAmount = m_service.progress;
            m_nextDataUpdate = TimeManager.Now.AddMinutes(0.5);
            gameObject.SetActive(m_service.progress > 0 && m_service.progress < 1);
        }
    }
}
