/*
 * Binds the audio panel's three sliders and three toggles to the per-group volume and mute state
 * kept by SoundManager.mainAudio. On enable, each control is first loaded from the stored state
 * and only then gets its listener, so showing the panel does not write anything back. Slider
 * callbacks change a group's volume and keep its current mute flag. Toggle callbacks change the
 * mute flag and keep the current volume, and a toggle that is on means the group is audible.
 */
using Classes.Game.UI.PauseMenu.Settings;
using UnityEngine;
using UnityEngine.UI;

public class AudioSettings : AGameSettings
{
    [SerializeField] private Slider m_musicSlider;
    [SerializeField] private Slider m_soundsSlider;
    [SerializeField] private Slider m_uiSoundsSlider;
    [SerializeField] private Toggle m_turnOffTheMusic;
    [SerializeField] private Toggle m_turnOffTheSounds;
    [SerializeField] private Toggle m_turnOffTheUI;

    /// <summary>
    /// Each listener is removed before it is added so that enabling the panel again does not stack
    /// duplicate handlers.
    /// </summary>
    protected void OnEnable()
    {
        SetupSoundToggle(m_turnOffTheMusic, OnMusicChanged, SoundManager.SoundGroup.Music);
        SetupSoundToggle(m_turnOffTheSounds, OnSoundsChanged, SoundManager.SoundGroup.Sounds);
        SetupSoundToggle(m_turnOffTheUI, OnUIMuteChanged, SoundManager.SoundGroup.UI);

        // SetValueWithoutNotify loads the stored volume without firing OnMusicSliderChanged.
        m_musicSlider.SetValueWithoutNotify(SoundManager.mainAudio.GetVolume(SoundManager.SoundGroup.Music));
        m_soundsSlider.SetValueWithoutNotify(SoundManager.mainAudio.GetVolume(SoundManager.SoundGroup.Sounds));
        m_uiSoundsSlider.SetValueWithoutNotify(SoundManager.mainAudio.GetVolume(SoundManager.SoundGroup.UI));
        m_musicSlider.onValueChanged.RemoveListener(OnMusicSliderChanged);
        m_musicSlider.onValueChanged.AddListener(OnMusicSliderChanged);
        m_soundsSlider.onValueChanged.RemoveListener(OnSoundsSliderChanged);
        m_soundsSlider.onValueChanged.AddListener(OnSoundsSliderChanged);
        m_uiSoundsSlider.onValueChanged.RemoveListener(OnUISoundsSliderChanged);
        m_uiSoundsSlider.onValueChanged.AddListener(OnUISoundsSliderChanged);
    }

    /// <summary>
    /// A null toggle is skipped. The callback is detached before isOn is set because assigning isOn
    /// fires onValueChanged, which would otherwise write the mute state straight back.
    /// </summary>
    private void SetupSoundToggle(Toggle toggle, UnityEngine.Events.UnityAction<bool> callback, SoundManager.SoundGroup group)
    {
        if (toggle != null)
        {
            toggle.onValueChanged.RemoveListener(callback);
            // The toggle shows the inverse of the mute flag: a muted group shows as off.
            toggle.isOn = !SoundManager.mainAudio.IsMuted(group);
            toggle.onValueChanged.AddListener(callback);
        }
    }

    //set the music volume in the options menu
    public void OnMusicSliderChanged(float value)
    {
        // The group's current mute flag is passed through, so dragging the slider of a muted group
        // changes its volume without unmuting it.
        SoundManager.mainAudio.SetGroupData(SoundManager.SoundGroup.Music, value, SoundManager.mainAudio.IsMuted(SoundManager.SoundGroup.Music));
    }

    //set the sounds volume in the options menu
    public void OnSoundsSliderChanged(float value)
    {
        SoundManager.mainAudio.SetGroupData(SoundManager.SoundGroup.Sounds, value, SoundManager.mainAudio.IsMuted(SoundManager.SoundGroup.Sounds));
    }

    //set the UI sounds volume in the options menu
    public void OnUISoundsSliderChanged(float value)
    {
        SoundManager.mainAudio.SetGroupData(SoundManager.SoundGroup.UI, value, SoundManager.mainAudio.IsMuted(SoundManager.SoundGroup.UI));
    }

    private void OnUIMuteChanged(bool on)
    {
        // The volume is read back and passed in unchanged, so only the mute flag moves; on ==
        // false gives muted == true.
        SoundManager.mainAudio.SetGroupData(SoundManager.SoundGroup.UI, SoundManager.mainAudio.GetVolume(SoundManager.SoundGroup.UI), !on);
    }

    private void OnSoundsChanged(bool on)
    {
        SoundManager.mainAudio.SetGroupData(SoundManager.SoundGroup.Sounds, SoundManager.mainAudio.GetVolume(SoundManager.SoundGroup.Sounds), !on);
    }

    private void OnMusicChanged(bool on)
    {
        SoundManager.mainAudio.SetGroupData(SoundManager.SoundGroup.Music, SoundManager.mainAudio.GetVolume(SoundManager.SoundGroup.Music), !on);
    }

    private void OnAllChanged(bool on)
    {
        SoundManager.mainAudio.SetGroupData(SoundManager.SoundGroup.Master, SoundManager.mainAudio.GetVolume(SoundManager.SoundGroup.Master), !on);
    }
}
