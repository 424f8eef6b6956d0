/*
 * Posts the window-open sound event each time the component is enabled.
 */
using UnityEngine;

public class PlaySound : MonoBehaviour
{
    private void OnEnable()
    {
        Debug.Log("PRESSED DOWN");
        SoundManager.PlaySoundSafe("Play_WindowOpen");
    }
}
