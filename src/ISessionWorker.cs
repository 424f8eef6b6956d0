/// <summary>
/// Starts a session from SessionData and stops a session by process id.
/// </summary>
public interface ISessionWorker
{
    void StartSession(SessionData session);

    void StopSession(ulong processId);
}
