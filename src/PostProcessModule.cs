/*
 * Base for components that set up, then drive, a volume's post-processing parameters from a
 * progress value.
 */
using UnityEngine;
using UnityEngine.Extensions.PostProcessing;
using UnityEngine.Rendering.PostProcessing;

public abstract class PostProcessModule : MonoBehaviour
{
    public abstract void Setup(PostProcessVolume postProcessVolume);

    public abstract void Evaluate(float progress);

    protected virtual void ApplyValue(FloatParameter floatParameter, PostProcessProperty property, float progress)
    {
        // The parameter takes the curve's value at progress and is overridden only when the
        // property is enabled.
        floatParameter.value = property.curve.Evaluate(progress);
        floatParameter.overrideState = property.enabled;
    }
}
