/*
 * Stores volume and mute settings for the UI, Sounds, Music and Master groups in PlayerPrefs. It
 * applies them in Wwise through a per-group volume RTPC and a Mute_ or Unmute_ event. Awake sets
 * the static mainAudio instance, loads every group's saved values and reapplies them. The static
 * Safe helpers post through mainAudio only when it exists. Background music runs through an
 * AkAmbient component: a track is picked by the current era, and it is restarted when an
 * end-of-event callback arrives for it while it is no longer playing.
 */
using System.Collections.Generic;
using System;
using UnityEngine;
using DrateLix.Utilities;
using static Era;

public class SoundManager : MonoBehaviour
{
    #region FMOD Settings

    [Serializable]
    public class GroupData
    {
        public SoundGroup group;
        public bool muted = false;
        [Range(0, 1)]
        public float volume = 1;

        public GroupData(SoundGroup group, float volume, bool muted)
        {
            this.group = group;
            this.volume = volume;
            this.muted = muted;
        }
    }

    public enum SoundGroup
    {
        UI,
        Sounds,
        Music,
        Master,
    }

    [SerializeField]
    List<GroupData> m_groups;
    Dictionary<SoundGroup, GroupData> m_dataByGroup = new Dictionary<SoundGroup, GroupData>();
    #endregion

    bool checkedLoad = false;
    [SerializeField]
    List<AK.Wwise.Event> m_inGameTracks = new List<AK.Wwise.Event>();

    public static SoundManager mainAudio;
    private void Awake()
    {
        mainAudio = this;
        #region FMOD Setting
        // Visits every SoundGroup value, so each group has an entry in m_dataByGroup before any
        // getter or setter uses it.
        foreach (SoundGroup group in (SoundGroup[])Enum.GetValues(typeof(SoundGroup)))
        {
            float volume = PlayerPrefs.GetFloat(GetKeyForVolume(group), GetDefaultVolume(group));
            // This local is true when the stored flag is 1, the value SetGroupData writes for an
            // unmuted group. Passing !muted as shouldMute, with SetGroupData overwriting the
            // group's muted field, leaves the stored state consistent; the default of 1 starts a
            // group unmuted.
            bool muted = PlayerPrefs.GetInt(GetKeyForSounds(group), 1) == 1;
            GroupData groupData = new GroupData(group, volume, muted);
            m_groups.Add(groupData);
            m_dataByGroup.Add(groupData.group, groupData);
            SetGroupData(group, volume, !muted);
        }
        #endregion
    }


    #region FMOD Settings

    public bool IsMuted(SoundGroup group)
    {
        return m_dataByGroup[group].muted;
    }

    public float GetVolume(SoundGroup group)
    {
        return m_dataByGroup[group].volume;
    }

    string GetKeyForSounds(SoundGroup group)
    {
        // Builds keys such as "SoundMusicEnabled"; GetKeyForVolume gives "SoundMusicVolume".
        return string.Format("Sound{0}Enabled", group);
    }

    string GetKeyForVolume(SoundGroup group)
    {
        return string.Format("Sound{0}Volume", group);
    }


    float GetDefaultVolume(SoundGroup group)
    {
        switch (group)
        {
            case SoundGroup.Music:
                // Music starts at 0.65 volume when nothing is saved; every other group starts at
                // 1.
                return 0.65f;
            default:
                return 1.0f;
        }
    }

    /// <summary>
    /// Needs the group already in m_dataByGroup, which Awake provides; otherwise the lookup throws.
    /// Saves to PlayerPrefs, updates the cached data, then forwards the values to Wwise.
    /// </summary>
    public void SetGroupData(SoundGroup group, float volume, bool shouldMute)
    {
        PlayerPrefs.SetInt(GetKeyForSounds(group), shouldMute ? 0 : 1);
        m_dataByGroup[group].muted = shouldMute;
        PlayerPrefs.SetFloat(GetKeyForVolume(group), volume);
        m_dataByGroup[group].volume = volume;
        PlayerPrefs.Save();
        SetGroupDataInternal(group, volume, shouldMute);
    }

    void SetGroupDataInternal(SoundGroup group, float volume, bool shouldMute)
    {

        // For example, muting Music posts "Mute_Music" after setting the "Music_Volume_Slider"
        // RTPC.
        string muteMessage = (shouldMute ? "Mute" : "Unmute") + "_" + group.ToString();
        PostRTPC(group, volume);
        PostEvent(muteMessage);
    }


    #endregion

    #region Main Sound Methods

    public static void PlaySoundSafe(string soundString)
    {
        // Before any SoundManager has run Awake, the call does nothing.
        if (mainAudio != null)
        {
            mainAudio.PlaySound(soundString);
        }
    }

    public void PlaySound(string soundString)
    {
        AkSoundEngine.PostEvent(soundString, gameObject);
    }

    public void PostRTPC(SoundGroup group, float volume)
    {
        AkSoundEngine.SetRTPCValue(group.ToString() + "_Volume_Slider", volume);
    }

    public void PostEvent(string eventName)
    {
        AkSoundEngine.PostEvent(eventName, gameObject);
    }
    public static void PostEventSafe(string eventName)
    {
        if (mainAudio != null)
        {
            mainAudio.PostEvent(eventName);
        }
    }

    #endregion

    #region FMOD

    public void OnDestroy()
    {
        // With useCallbacks off, any end callbacks raised while StopAll runs return early in
        // EndOfAudioEvent.
        GetComponent<AkAmbient>().useCallbacks = false;
        AkSoundEngine.StopAll();
    }
    /// <summary>
    /// Restarts the ambient event on this object when its end callback arrives. Nothing happens
    /// while the sound engine controller is terminating, when there is no AkAmbient, or when
    /// callbacks are off.
    /// </summary>
    public void EndOfAudioEvent(AkEventCallbackMsg eventCallbackMsg)
    {
        if (AkSoundEngineController.Instance.terminating)
        {
            return;
        }

        AkAmbient akEvent = GetComponent<AkAmbient>();
        if (akEvent == null || akEvent.useCallbacks == false)
        {
            return;
        }


        // count goes in as the buffer capacity of 32 and comes back as the number of ids actually
        // written.
        uint[] PlayingIDs = new uint[32];
        uint count = (uint)PlayingIDs.Length;
        // Gets all the ids. 
        AkSoundEngine.GetPlayingIDsFromGameObject(this.gameObject, ref count, PlayingIDs);
        bool containsId = false;
        for (int i = 0; i < count; ++i)
        {
            if (PlayingIDs[i] == akEvent.data.PlayingId)
            {
                containsId = true;
                break;
            }
        }

        // An end callback for the ambient's event while its playing id is still active is ignored,
        // as is a callback for any other event; only a matching event that is no longer playing is
        // restarted.
        if (akEvent.data.Id == eventCallbackMsg.info.eventId && containsId)
        {
            return;
        }

        if (akEvent.data.Id != eventCallbackMsg.info.eventId)
        {
            return;
        }

        akEvent.HandleEvent(this.gameObject);
    }

    public void PlayBackgroundMusic(bool withFade)
    {
        AkAmbient akEvent = GetComponent<AkAmbient>();
        if (akEvent == null)
        {
            return;
        }

        // Stops the current track with a transition of 1000 when fading, 0 otherwise.
        akEvent.Stop(withFade ? 1000 : 0);
        // Clamps the era to a valid track index; for example, era 5 with three tracks plays track
        // 2.
        int era = Mathf.Clamp(DependencyResolver.Get<Era.Manager>(true).currentEra, 0, m_inGameTracks.Count - 1);
        akEvent.data = m_inGameTracks[era];
        // The 1000 transition applies only to this start and is reset right after.
        akEvent.transitionDuration = 1000;
        akEvent.HandleEvent(this.gameObject);
        //Restore the transitionDuration for intro and main menu transition 
        akEvent.transitionDuration = 0;
    }
    #endregion
}
