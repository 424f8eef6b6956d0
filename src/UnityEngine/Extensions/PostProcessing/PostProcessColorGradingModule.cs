/*
 * Animates a post-process volume's color grading along a progress value. Setup fetches the
 * profile's ColorGrading settings once, and Evaluate then samples the hue shift, temperature and
 * saturation curves at that progress and passes each of the nine channel-mixer parameters to
 * ApplyValue together with its PostProcessProperty. Setup must run before Evaluate, which writes
 * only into the settings Setup fetched.
 */
using UnityEngine;

namespace UnityEngine.Extensions.PostProcessing
{
	public class PostProcessColorGradingModule : PostProcessModule
	{
		UnityEngine.Rendering.PostProcessing.ColorGrading m_colorGrading;

		[SerializeField]
		private AnimationCurve m_hueShift;

		[SerializeField]
		private AnimationCurve m_temperature;

		[SerializeField]
		private AnimationCurve m_saturation;

		[SerializeField]
		private PostProcessProperty m_mixerBlueOutBlueIn;

		[SerializeField]
		private PostProcessProperty m_mixerBlueOutGreenIn;

		[SerializeField]
		private PostProcessProperty m_mixerBlueOutRedIn;

		[SerializeField]
		private PostProcessProperty m_mixerGreenOutBlueIn;

		[SerializeField]
		private PostProcessProperty m_mixerGreenOutGreenIn;

		[SerializeField]
		private PostProcessProperty m_mixerGreenOutRedIn;

		[SerializeField]
		private PostProcessProperty m_mixerRedOutBlueIn;

		[SerializeField]
		private PostProcessProperty m_mixerRedOutGreenIn;

		[SerializeField]
		private PostProcessProperty m_mixerRedOutRedIn;

		public override void Setup(UnityEngine.Rendering.PostProcessing.PostProcessVolume postProcessVolume)
		{
			// The bool result is ignored; whatever the out parameter receives is what Evaluate
			// writes to.
			postProcessVolume.profile.TryGetSettings(out m_colorGrading);
		}

		public override void Evaluate(float progress)
		{
			// Every curve and mixer property is sampled at the same progress, so all values move
			// together along one timeline.
			m_colorGrading.hueShift.value =  m_hueShift.Evaluate(progress);
			m_colorGrading.temperature.value =  m_temperature.Evaluate(progress);
			m_colorGrading.saturation.value =  m_saturation.Evaluate(progress);

			ApplyValue(m_colorGrading.mixerBlueOutBlueIn, m_mixerBlueOutBlueIn, progress);
			ApplyValue(m_colorGrading.mixerBlueOutGreenIn, m_mixerBlueOutGreenIn, progress);
			ApplyValue(m_colorGrading.mixerBlueOutRedIn, m_mixerBlueOutRedIn, progress);
			ApplyValue(m_colorGrading.mixerGreenOutBlueIn, m_mixerGreenOutBlueIn, progress);
			ApplyValue(m_colorGrading.mixerGreenOutGreenIn, m_mixerGreenOutGreenIn, progress);
			ApplyValue(m_colorGrading.mixerGreenOutRedIn, m_mixerGreenOutRedIn, progress);
			ApplyValue(m_colorGrading.mixerRedOutBlueIn, m_mixerRedOutBlueIn, progress);
			ApplyValue(m_colorGrading.mixerRedOutGreenIn, m_mixerRedOutGreenIn, progress);
			ApplyValue(m_colorGrading.mixerRedOutRedIn, m_mixerRedOutRedIn, progress);
		}
	}

	[System.Serializable]
	public class PostProcessProperty
	{
		/// <summary>
		/// Off by default; ConditionalField marks curve as depending on this flag.
		/// </summary>
		public bool enabled = false;

		[ConditionalField("enabled", true)]
		public AnimationCurve curve;
	}
}
