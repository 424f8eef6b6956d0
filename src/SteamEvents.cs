using DrateLix.Time;
using UnityEngine;
using UnityEngine.Events;

//This file allows us to listen for steam events so we can manipulate the game accordingly.
public class SteamEvents : MonoBehaviour
{
     public void OnSteamInitialized()
    {
    }

    public void OnSteamInitializationError(string error)
    {
    }

    //This one listens for the Steam overlay. 
    public void OverlayActivated(bool activated)
    {
        // The same flag pauses time while the overlay opens and resumes it when the overlay
        // closes.
        TimeManager.TogglePause(activated);
    }
}
