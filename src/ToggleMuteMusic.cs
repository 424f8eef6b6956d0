/*
 * Plays an unmute sound when enabled and a mute sound when disabled, skipping both while
 * SoundManager.mainAudio is null.
 */
using UnityEngine;

public class ToggleMuteMusic : MonoBehaviour
{
    public GameObject musicSwitch;
    public bool checkButton;

    private void Update()
    {
        musicSwitch = GameObject.Find("TurnOffMusic");

        if (musicSwitch == null)
        {
            // Nothing here resets it to false, so it stays true once the object goes missing.
            checkButton = true;
        }
    }


    private void OnEnable()
    {
        if(SoundManager.mainAudio != null)
        {
            SoundManager.mainAudio.PlaySound("UnMute_Music");
        }
    }

    private void OnDisable()
    {
        if(SoundManager.mainAudio != null)
        {
            SoundManager.mainAudio.PlaySound("Mute_Music");
        }
    }
}
