/*
 * Marker attributes for the config scan: RequireConfig tags a class and may name its JSON section
 * (the full type name is used when omitted), and ConfigField marks each field that is read and
 * written.
 */
using System;
using UnityEngine;

namespace Config
{
    [AttributeUsage(AttributeTargets.Class)]
    public class RequireConfig : Attribute
    {
        public string configName { get; }

        public RequireConfig() { }

        public RequireConfig(string configName)
        {
            this.configName = configName;
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class ConfigField : Attribute { }
}
