/*
 * Shows a checkpoint staff actor's profit and the cashbox metric stored under "amenity_<id>" in
 * the statistics manager. It registers as a metrics observer while enabled and redraws when that
 * one metric changes or is reset. The subscribe and update hooks of the panel interface do nothing
 * here, so refreshes come only from those metric callbacks.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using DrateLix.Game;
using System.Collections.Generic;
using DrateLix.Utilities;

public class StaffCheckPointInfoPanel : MonoBehaviour, ObjectWindow.IActorInfoPanel, BaseStatiscticManager<MetricType>.IMetricsObserver
{
    [SerializeField] private TMP_Text m_paycheck = null;
    [SerializeField] private TMP_Text m_cashbox = null;
    
    private FlightDispatcherManager m_flightsDispatcherManager;
    private CheckPointStaff m_checkPoint;
    
    public ObjectWindow objectWindow {get; set;}
    public bool ShouldShowLeftPanel(out float overridenWidth)
    {
        overridenWidth = -1.0f;
        return true;
    }

    public float GetRightPanelWidth()
    {
        return -1.0f;
    }

    /// <summary>
    /// Non-checkpoint actors log an error and leave the previous labels unchanged.
    /// </summary>
    public void ShowInfoForActor(Actor actor)
    {
        m_checkPoint = actor as CheckPointStaff;
        if(m_checkPoint == null) {
            Debug.LogError("it is not a checkpointstaff");
            return;
        }
        
        UpdateView(m_checkPoint);
    }

    /// <summary>
    /// The profit label is set only when the checkpoint is an ISatisfyingPoint; both labels take
    /// the color the money formatter returns.
    /// </summary>
    private void UpdateView(CheckPointStaff checkPoint)
    {
        ISatisfyingPoint satisfyingPoint = checkPoint as ISatisfyingPoint;
        if(satisfyingPoint != null) {
            m_paycheck.text = StringFormatHelper.ConvertToMoneyFormat(satisfyingPoint.profit, out Color col, 2, false);
            m_paycheck.color = col;
        }

        int amenityMoney = DependencyResolver.Get<StatisticsManager>().GetMetric(GetAmenityId());
        m_cashbox.text = StringFormatHelper.ConvertToMoneyFormat(amenityMoney, out Color color, 2, false);
        m_cashbox.color = color;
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

    public void ParentWindowActiveStatusChanged(bool active) {}

    private void OnEnable()
    {
        ObserversManager<BaseStatiscticManager<MetricType>.IMetricsObserver>.Add(this);
    }

    private void OnDisable()
    {
        ObserversManager<BaseStatiscticManager<MetricType>.IMetricsObserver>.Remove(this);
    }

    private void Awake()
    {
        m_flightsDispatcherManager = DependencyResolver.Get<FlightDispatcherManager>();
    }

    /// <summary>
    /// Metric key for this checkpoint; an id of 7 gives "amenity_7".
    /// </summary>
    private string GetAmenityId() => $"amenity_{m_checkPoint.id}";

    /// <summary>
    /// The observer is told about every metric, so only this checkpoint's key triggers a redraw.
    /// </summary>
    public void MetricChanged(string metricType, int currentCount)
    {
        if(GetAmenityId() == metricType) {
            UpdateView(m_checkPoint);
        }
    }

    public void MetricHasBeenReset(string metricType)
    {
        if(GetAmenityId() == metricType) {
            UpdateView(m_checkPoint);
        }
    }
}
