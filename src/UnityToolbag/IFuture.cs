/*
 * Reusable future: exposes state, value and error, chains success, error and completion callbacks,
 * and can be released.
 */
using System;
namespace UnityToolbag
{ 
    public interface IFuture<T> : DrateLix.Core.IReusableObject
    {
        FutureState state { get; }
        T value { get; }
        Exception error { get; }
        IFuture<T> OnSuccess(FutureCallback<T> callback);
        IFuture<T> OnError(FutureCallback<T> callback);
        IFuture<T> OnComplete(FutureCallback<T> callback);
        void Release();
    }
}
