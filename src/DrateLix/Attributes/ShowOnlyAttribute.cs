using UnityEngine;

namespace DrateLix.Attributes
{
    /// <summary>
    /// Shows a field in the inspector without letting it be edited.
    /// </summary>
    public class ShowOnlyAttribute : PropertyAttribute
    {
    }
}
