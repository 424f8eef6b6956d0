/*
 * Calls a named method on every MonoBehaviour under a GameObject, including inactive ones, through
 * reflection.
 */
using System;
using System.Reflection;
using UnityEngine;

public static class MessengerExtensions
{
    /// <summary>
    /// Like GameObject.BroadcastMessage, but inactive children and disabled components get the
    /// message too.
    /// </summary>
    public static class MessengerThatIncludesInactiveElements
    {
        public static void SendMessageToAll(GameObject gameObject, string methodName, object[] parameters)
        {
            // The lookup uses the arguments' runtime types, so every argument must be non-null.
            Type[] types = Array.ConvertAll(parameters, x => x.GetType());
            foreach (var behaviour in gameObject.GetComponentsInChildren<MonoBehaviour>(true))
            {
                // Public and non-public instance methods both match, and a component with no
                // matching method is skipped.
                behaviour.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, types, null)?.Invoke(behaviour, parameters);
            }
        }
    }
}
