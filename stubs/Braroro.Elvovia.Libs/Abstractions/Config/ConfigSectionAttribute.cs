// Stands in for the maker's library Braroro.Elvovia.TC.Libs.Abstractions.Config.
using System;

namespace Braroro.Elvovia.TC.Libs.Abstractions.Config
{
    /// <summary>
    /// Names the configuration section a config class is bound from.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class ConfigSectionAttribute : Attribute
    {
        public ConfigSectionAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }
}
