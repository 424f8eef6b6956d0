using System.Reflection;
using UnityEngine;

namespace Settings.Validation.Attributes
{
    /// <summary>
    /// Settings validation interface
    /// </summary>
    public interface IValidationAttribute
    {
        /// <summary>
        /// Validation method
        /// </summary>
        (bool isValid, string error) Validate(object targetObject, string keyName, MemberInfo memberInfo);
    }

    /// <summary>
    /// Same Validate signature as IValidationAttribute: it returns a validity flag and an error
    /// message.
    /// </summary>
    public interface IValidationControlAttribute
    {
        /// <summary>
        /// Validation method
        /// </summary>
        (bool isValid, string error) Validate(object targetObject, string keyName, MemberInfo memberInfo);
    }
}
