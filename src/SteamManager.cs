/*
 * Reports Steam as never initialized, since Initialized always returns false.
 */
using UnityEngine;
using UnityEngine.Events;

[DisallowMultipleComponent]
public class SteamManager : MonoBehaviour
{
    public static bool Initialized { get { return false; } }
}
