using UnityEngine;

/// <summary>
/// Shows a field in the inspector under the given label instead of its own name.
/// </summary>
public class LabelOverrideAttribute : PropertyAttribute
{
    public string label;

    public LabelOverrideAttribute(string label)
    {
        this.label = label;
    }
}
