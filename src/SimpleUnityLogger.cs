using System.Diagnostics;
using UnityEngine;
using static UnityEngine.Debug;
using Debug = UnityEngine.Debug;

public class SimpleUnityLogger
{
#if LOG_INFO
    private bool m_active;
    
    public void SetActive(bool active)
    {
        m_active = active;
    }
    #endif 
    public void LogDelegate(Severity severity, string message)
    {
#if LOG_INFO
        if (!m_active)
        {
            return;
        }
#endif
        switch (severity)
        {
            case Severity.Info:
                Log(message);
                break;
            case Severity.Warning:
                Debug.LogWarning(message);
                break;
            case Severity.Error:
                Debug.LogError(message);
                break;
        }
    }

    [Conditional("LOG_INFO")]
    public void Log(string message)
    {
#if LOG_INFO
        if (!m_active)
        {
            return;
        }
#endif
        Debug.Log(message);
    }

    [Conditional("LOG_WARNING")]
    public void LogWarning(string message)
    {
#if LOG_INFO
        if (!m_active)
        {
            return;
        }
#endif
        Debug.LogWarning(message);
    }

    public void LogError(string message)
    {
        Debug.LogError(message);
    }
}
