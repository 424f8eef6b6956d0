/*
 * Fails a member whose value is null or an empty string, returning false with a message that names
 * the key and the member. Any other value, including an empty collection, passes.
 */
using System;
using System.Reflection;

namespace Settings.Validation.Attributes
{
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class NotEmpty : Attribute, IValidationAttribute
    {
        public (bool, string) Validate(object targetObject, string keyName, MemberInfo memberInfo)
        {
            var memberValue = TypesUtils.GetValue(memberInfo, targetObject);

            keyName = string.IsNullOrEmpty(keyName) ? "Empty Key" : keyName;
            // The string check comes first so that an empty string gets the string message; null
            // is not a string and falls through to the null check.
            if (memberValue is string memberString && string.IsNullOrEmpty(memberString))
            {
                return (false, $"{Helper.GetNiceKey(keyName)}: String for '{memberInfo.Name}' can not be empty");
            }

            if (memberValue is null)
            {
                return (false, $"{Helper.GetNiceKey(keyName)}: Value for '{memberInfo.Name}' can not be null");
            }
            
            return (true, string.Empty);
        }
    }
}
