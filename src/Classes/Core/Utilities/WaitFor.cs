/*
 * Coroutine helper that pauses a Unity coroutine for a given number of frames by yielding null
 * once per frame.
 */
using System;
using System.Collections;
using Classes.Core;
using UnityEngine;

namespace Classes.Core.Utilities
{
    public static class WaitFor
    {
        public static IEnumerator Frames(int frameCount)
        {
            // Because this is an iterator, the check runs on the first MoveNext, not when Frames
            // is called.
            if (frameCount <= 0)
            {
                throw new ArgumentOutOfRangeException("frameCount", "Cannot wait for less that 1 frame");
            }
            while (frameCount > 0)
            {
                frameCount--;
                yield return null;
            }
        }
    }
}
