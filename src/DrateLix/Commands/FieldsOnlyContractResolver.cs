/*
 * Json.NET contract resolver that builds an object's serialized members from its instance fields,
 * public and non-public, and leaves properties out. Each field's JsonProperty comes from the base
 * CreateProperty.
 */
using System;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using DrateLix.ComponentModel;

namespace DrateLix.Commands
{
    public class FieldsOnlyContractResolver : DefaultContractResolver
    {
        protected override System.Collections.Generic.IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
        {
            var props = type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                      .Select(f => base.CreateProperty(f, memberSerialization))
                  .ToList();
            // Both flags are forced on, overriding what CreateProperty decided, so non-public
            // fields are written and also populated.
            props.ForEach(p => { p.Writable = true; p.Readable = true; });
            return props;
        }
    }
}
