using System.Collections.Generic;
using DrateLix.Utilities;
  
//create a filter to select Logs using static APIs
public class SelectableLogger<T> where T : struct, System.Enum
{
    /// <summary>
    /// Private, so every instance is built with a filter.
    /// </summary>
    private SelectableLogger()
    {

    }

    public SelectableLogger(FlagWrapper<T> filter)
    {
        m_filter = filter;
    }

    private FlagWrapper<T> m_filter;
    private Dictionary<T, SimpleUnityLogger> m_cachedResults = new Dictionary<T, SimpleUnityLogger>();

    public SimpleUnityLogger Get(T val)
    {
        if (!m_cachedResults.TryGetValue(val, out SimpleUnityLogger logger))
        {
            logger = new SimpleUnityLogger();
            m_cachedResults[val] = logger;
            // The filter is read once per category, so later filter changes don't reach loggers
            // already cached.
#if LOG_INFO
            logger.SetActive(m_filter.HasFlag(val)); //cheaper this way probably
#endif
        }

        return logger;
    }
}
