// Stands in for the sentry-unity-lite SDK (SentryEvent, User, Tags, Extra are in src/Sentry):
// nothing leaves the machine, so a breadcrumb is dropped and the payload parts are empty.
public static class SentrySdk
{
    public static void AddBreadcrumb(string message)
    {
    }
}

namespace Sentry
{
    [System.Serializable]
    public class Breadcrumb
    {
    }

    [System.Serializable]
    public class Context
    {
    }

    [System.Serializable]
    public class SdkVersion
    {
    }

    [System.Serializable]
    public class StackTraceContainer
    {
    }
}
