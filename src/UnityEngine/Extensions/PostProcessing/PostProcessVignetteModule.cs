/*
 * Drives a volume's vignette intensity and roundness from two curves sampled at a progress value;
 * Setup must fetch the Vignette settings before Evaluate writes to them.
 */
using UnityEngine;

namespace UnityEngine.Extensions.PostProcessing
{
	public class PostProcessVignetteModule : PostProcessModule
	{
		UnityEngine.Rendering.PostProcessing.Vignette m_vignette;

		[SerializeField]
		private AnimationCurve m_intensity;

		[SerializeField]
		private AnimationCurve m_roundness;

		public override void Setup(UnityEngine.Rendering.PostProcessing.PostProcessVolume postProcessVolume)
		{
			postProcessVolume.profile.TryGetSettings(out m_vignette);
		}

		public override void Evaluate(float progress)
		{
			m_vignette.intensity.value = m_intensity.Evaluate(progress);
			m_vignette.roundness.value =  m_roundness.Evaluate(progress);
		}
	}
}
