/*
 * Future callback type and the states a future can be in.
 */
namespace UnityToolbag
{
    public delegate void FutureCallback<T>(IFuture<T> future);

    public enum FutureState
    {
        Pending,
        Processing,
        Success,
        Error
    }
}
