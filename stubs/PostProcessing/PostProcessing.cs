// Stand-in for Unity's Post Processing Stack v2 (UnityEngine.Rendering.PostProcessing). Nothing is
// rendered: a volume's profile holds effect settings whose parameters keep the values set on them.
using System.Collections.Generic;

namespace UnityEngine.Rendering.PostProcessing
{
    public class ParameterOverride<T>
    {
        public bool overrideState;
        public T value;
    }

    public sealed class FloatParameter : ParameterOverride<float> { }

    public class PostProcessEffectSettings : ScriptableObject { }

    public sealed class ColorGrading : PostProcessEffectSettings
    {
        public FloatParameter hueShift = new FloatParameter(), temperature = new FloatParameter(), saturation = new FloatParameter();
        /// <summary>
        /// Every parameter here starts at 0, whereas in the Post Processing Stack the mixer's
        /// same-channel entries (red out red in and so on) start at 100.
        /// </summary>
        public FloatParameter mixerRedOutRedIn = new FloatParameter(), mixerRedOutGreenIn = new FloatParameter(), mixerRedOutBlueIn = new FloatParameter();
        public FloatParameter mixerGreenOutRedIn = new FloatParameter(), mixerGreenOutGreenIn = new FloatParameter(), mixerGreenOutBlueIn = new FloatParameter();
        public FloatParameter mixerBlueOutRedIn = new FloatParameter(), mixerBlueOutGreenIn = new FloatParameter(), mixerBlueOutBlueIn = new FloatParameter();
    }

    public sealed class Vignette : PostProcessEffectSettings
    {
        /// <summary>
        /// Roundness starts at 0 here, where the Post Processing Stack's Vignette starts it at 1.
        /// </summary>
        public FloatParameter intensity = new FloatParameter(), roundness = new FloatParameter();
    }

    public sealed class PostProcessProfile : ScriptableObject
    {
        public List<PostProcessEffectSettings> settings = new List<PostProcessEffectSettings>();

        public bool TryGetSettings<T>(out T outSetting) where T : PostProcessEffectSettings
        {
            outSetting = settings.Find(s => s is T) as T;
            return outSetting != null;
        }
    }

    public sealed class PostProcessVolume : MonoBehaviour
    {
        PostProcessProfile m_Profile;

        public PostProcessProfile profile
        {
            get { return m_Profile != null ? m_Profile : (m_Profile = ScriptableObject.CreateInstance<PostProcessProfile>()); }
            set { m_Profile = value; }
        }
    }
}
