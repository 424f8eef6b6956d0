/// <summary>
/// Compares one statistic, fetched from a StatisticsManager by selector name, against a fixed
/// integer using less, equal or more. IntervalSpawner checks every condition of a group this way
/// before it spawns that group's flights.
/// </summary>
public class Condition
{
    public enum Relation {less,equal,more,invalid};


    private string m_selector;
    private Relation m_relation;
    private int m_comparand;

    private Condition()
    {
        m_selector = string.Empty;
        m_relation = Relation.invalid;
        m_comparand = 0;
    }

    public bool CheckIfItIsTrue(StatisticsManager manager)
    {
        var metricValue = manager.GetMetric(m_selector);
        bool result = false;
        // Any relation not handled here, including invalid, leaves the result false.
        switch (m_relation)
        {
            case Relation.equal:
                result = (metricValue == m_comparand);
                break;
            case Relation.more:
                result = (metricValue > m_comparand);
                break;
            case Relation.less:
                result = (metricValue < m_comparand);
                break;
        }
        return result;
    }

    public static Condition FromString(string str)
    {
        return new Condition();
    }
}
