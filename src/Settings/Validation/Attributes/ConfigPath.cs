/*
 * Attribute that names the config path of a settings class or struct; Reference reads it when no
 * path is passed.
 */
using System;

namespace Settings.Validation.Attributes
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
    public class ConfigPath : Attribute
    {
        public string configPath { get; }

        public ConfigPath(string configPath)
        {
            this.configPath = configPath;
        }
    }
}
