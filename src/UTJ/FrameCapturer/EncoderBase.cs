/*
 * Abstract encoder base whose constructor hooks fcAPI.fcWaitAsyncDelete onto app domain unload;
 * subclasses supply Release and IsValid.
 */
using System;
using UnityEngine;
using UnityEngine.Profiling;

namespace UTJ.FrameCapturer
{
    public abstract class EncoderBase
    {
        public EncoderBase()
        {
            // Runs per instance, so each constructed encoder adds another subscription.
            AppDomain.CurrentDomain.DomainUnload += WaitAsyncDelete;
        }

        public static void WaitAsyncDelete(System.Object sender, EventArgs e)
        {
            fcAPI.fcWaitAsyncDelete();
        }

        public abstract void Release();

        public abstract bool IsValid();
    }
}
