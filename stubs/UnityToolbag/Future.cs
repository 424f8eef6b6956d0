// Stands in for UnityToolbag's Future<T> (IFuture<T>, FutureCallback and FutureState are in
// src/UnityToolbag). Process runs the function at once on the caller's thread, so runs stay
// repeatable and the game's state is never touched from another thread; the outcome is announced
// as the real one's is, later on the main thread: at the next frame (StandInLoop.afterUpdate) the
// future turns Success or Error and the callbacks run. A callback added after that runs at once.
// Reset drops a pending outcome and the callbacks.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UnityToolbag
{
    public class Future<T> : IFuture<T>
    {
        readonly List<FutureCallback<T>> m_onSuccess = new List<FutureCallback<T>>();
        readonly List<FutureCallback<T>> m_onError = new List<FutureCallback<T>>();
        readonly List<FutureCallback<T>> m_onComplete = new List<FutureCallback<T>>();
        int m_run;

        public FutureState state { get; private set; }
        public T value { get; private set; }
        public Exception error { get; private set; }

        public static Future<T> Create()
        {
            return new Future<T>();
        }

        public void Process(Func<T> func)
        {
            state = FutureState.Processing;
            int run = ++m_run;
            T result = default;
            Exception exception = null;
            try
            {
                result = func();
            }
            catch (Exception e)
            {
                exception = e;
            }
            Action finish = null;
            finish = () =>
            {
                StandInLoop.afterUpdate -= finish;
                if (run == m_run)
                {
                    Complete(result, exception);
                }
            };
            StandInLoop.afterUpdate += finish;
        }

        void Complete(T result, Exception exception)
        {
            value = result;
            error = exception;
            state = exception == null ? FutureState.Success : FutureState.Error;
            var callbacks = new List<FutureCallback<T>>(exception == null ? m_onSuccess : m_onError);
            callbacks.AddRange(m_onComplete);
            ClearCallbacks();
            foreach (var callback in callbacks)
            {
                callback(this);
            }
        }

        IFuture<T> Add(List<FutureCallback<T>> list, FutureCallback<T> callback, bool now)
        {
            if (now)
            {
                callback(this);
            }
            else if (state == FutureState.Pending || state == FutureState.Processing)
            {
                list.Add(callback);
            }
            return this;
        }

        public IFuture<T> OnSuccess(FutureCallback<T> callback) => Add(m_onSuccess, callback, state == FutureState.Success);

        public IFuture<T> OnError(FutureCallback<T> callback) => Add(m_onError, callback, state == FutureState.Error);

        public IFuture<T> OnComplete(FutureCallback<T> callback) => Add(m_onComplete, callback, state == FutureState.Success || state == FutureState.Error);

        void ClearCallbacks()
        {
            m_onSuccess.Clear();
            m_onError.Clear();
            m_onComplete.Clear();
        }

        public void Reset()
        {
            m_run++;
            state = FutureState.Pending;
            value = default;
            error = null;
            ClearCallbacks();
        }

        public void Release()
        {
            Reset();
        }
    }
}
