/*
 * Metric task that tracks the FlightLanded statistic, scoped by the settings info.
 */
using static StatisticsManager;

public class LandAirplaneFlightTask : MetricTask
{
    protected override MetricType metricType { get { return MetricType.FlightLanded; } }
}
