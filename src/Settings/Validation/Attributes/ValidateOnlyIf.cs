using DrateLix;
using System;
using System.Linq;
using System.Reflection;

namespace Settings.Validation.Attributes
{
    //in this attribute true is execution of Validate method, not its result.
    //Either field named m_fieldName should be equal to m_fieldValue or this attribute will have false on result
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = true)]
    public class ValidateOnlyIf : Attribute, IValidationControlAttribute
    {
        string m_fieldName { get; }
        string m_fieldValue { get; }

        public ValidateOnlyIf(string fieldName, string fieldValue)
        {
            m_fieldName = fieldName;
            m_fieldValue = fieldValue;
        }

        /// <summary>
        /// True means the dependent validation should run. string.Equals(object) is true only for
        /// an equal string, so a null, enum or int control member never matches.
        /// </summary>
        public (bool, string) Validate(object targetObject, string keyName, MemberInfo memberInfo)
        {
            // Public and non-public instance members are searched. A missing control member throws
            // rather than skipping.
            var memberInfoControl = targetObject.GetType().GetMember(m_fieldName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).FirstOrDefault();
            if (memberInfoControl == null)
            {
                throw new System.NullReferenceException($"{Helper.GetNiceKey(keyName)}: Referenced by '{memberInfo.Name}' field {m_fieldName} not found");
            }

            var memberValue = TypesUtils.GetValue(memberInfoControl, targetObject);

            return (m_fieldValue.Equals(memberValue), null);
        }
    }
}
