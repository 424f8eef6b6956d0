using UnityEngine;

public class GameComponent : MonoBehaviour
{
    /// <summary>
    /// Bit flags of lifecycle calls already made. A zero state means none has run. Init shares
    /// None's bit.
    /// </summary>
    public enum CallingState
    {
        None = 1 << 0, // some hack to allow writing exactly what is needed
        Init = None,
        EarlyInit = 1 << 1,
        InitAfterLoading = 1 << 2,
        PrepareToDestroy = 1 << 3,
    }

    private CallingState m_callingState;

    protected bool ShouldCall(CallingState callState)
    {
        // True while the flag's bit is still unset.
        return (m_callingState & callState) == 0;
    }

    protected void MarkAsCalled(CallingState callState)
    {
        m_callingState |= callState;
    }

    // broadCast is a hack to allow subscribing to something in subclass .Init() and it will call even if the subclass Init will 
    // be executed before parent Init

    protected void InitBroadCast()
    {
        // The flag is set before the call, so a nested call to the same broadcast during Init is
        // skipped and each step runs at most once.
        if (ShouldCall(CallingState.None))
        {
            MarkAsCalled(CallingState.None);
            Init();
        }
    }
    protected void EarlyInitBroadCast()
    {
        if (ShouldCall(CallingState.EarlyInit))
        {
            MarkAsCalled(CallingState.EarlyInit);
            EarlyInit();
        }
    }
    protected void InitAfterLoadingBroadCast()
    {
        if (ShouldCall(CallingState.InitAfterLoading))
        {
            MarkAsCalled(CallingState.InitAfterLoading);
            InitAfterLoading();
        }
    }
    protected void PrepareToDestroyBroadCast()
    {
        if (ShouldCall(CallingState.PrepareToDestroy))
        {
            MarkAsCalled(CallingState.PrepareToDestroy);
            PrepareToDestroy();
        }
    }

    protected virtual void Init() { }
    protected virtual void EarlyInit() { }
    protected virtual void InitAfterLoading() { }
    protected virtual void PrepareToDestroy() { }
    protected virtual void Awake() { }
    protected virtual void Start() { }
    protected virtual void OnDestroy() { }
    protected virtual void OnDrawGizmos() { }
}
