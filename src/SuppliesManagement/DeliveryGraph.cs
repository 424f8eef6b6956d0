/*
 * Plots one job type's estimated stock over a day as a line chart, from
 * ResourceMonitor.Data.GetEstimate, with x in hours since midnight and y in amount. The chart is
 * redrawn on enable, whenever the monitor raises its update event, and every frame.
 * ShowWithJobType must run before enabling, since OnEnable picks the data by job type.
 */
using System;
using System.Collections.Generic;
using AwesomeCharts;
using DrateLix;
using DrateLix.Game;
using DrateLix.Game.Buildings;
using DrateLix.Time;
using DrateLix.Utilities;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Mathf = UnityEngine.Mathf;

namespace SuppliesManagement
{
    public class DeliveryGraph : MonoBehaviour
    {
        [SerializeField]
        private LineChart                       m_lineChart;
        private ResourceMonitor.Data            m_fuelMonitorData;
        private JobType                         m_jobType;

        public void ShowWithJobType(JobType jobType)
        {
            this.m_jobType = jobType;
        }
        
        protected void Awake()
        {
        }

        protected void OnEnable()
        {
            m_fuelMonitorData = DependencyResolver.Get<ResourceMonitor>().GetData(m_jobType);
            m_fuelMonitorData.monitorHasBeenUpdated += MonitorHasBeenUpdated;
            UpdateView();
        }

        protected void OnDisable()
        {
            m_fuelMonitorData.monitorHasBeenUpdated -= MonitorHasBeenUpdated;
        }

        private void MonitorHasBeenUpdated(TimeSpan timeSpan, float amount)
        {
            UpdateView();
        }

        private void UpdateView()
        {
            // Reuses the chart's first data set, so the chart needs at least one; it is cleared
            // before every redraw.
            LineDataSet dataSet = m_lineChart.GetChartData().DataSets[0];
            dataSet.Clear();
            IList<(TimeSpan, float)> estimate = m_fuelMonitorData.GetEstimate();
            if (estimate.Count > 0)
            {
                foreach ((TimeSpan, float) resourceMonitorValue in estimate)
                {
                    float time;
                    // The step curve's paired points at equal times become vertical segments.
                    time = (float) resourceMonitorValue.Item1.TotalHours;
                    dataSet.AddEntry(new LineEntry(time, resourceMonitorValue.Item2));
                }
            }
            
            m_lineChart.GetChartData().DataSets[0] = dataSet;
            m_lineChart.SetDirty();
        }

        protected void Update()
        {
            // Redraws every frame, not only when events fire.
            UpdateView();
        }
    }
}
