// Stands in for the AwesomeCharts asset's line chart: the chart holds its data (one data set to
// start with, as a chart set up in the editor has) and draws nothing.
using System.Collections.Generic;
using UnityEngine;

namespace AwesomeCharts
{
    public class LineChart : MonoBehaviour
    {
        readonly LineData m_data = new LineData();

        public LineData GetChartData()
        {
            return m_data;
        }

        public void SetDirty()
        {
        }
    }

    public class LineData
    {
        public List<LineDataSet> DataSets = new List<LineDataSet> { new LineDataSet() };
    }

    public class LineDataSet
    {
        public List<LineEntry> Entries = new List<LineEntry>();

        public void AddEntry(LineEntry entry)
        {
            Entries.Add(entry);
        }

        public void Clear()
        {
            Entries.Clear();
        }
    }

    public class LineEntry
    {
        public float Position;
        public float Value;

        public LineEntry(float position, float value)
        {
            Position = position;
            Value = value;
        }
    }
}
