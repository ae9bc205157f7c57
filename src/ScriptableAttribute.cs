/*
 * Attribute for classes, methods, properties and events carrying an optional name, which stays
 * null when the parameterless constructor is used.
 */
using System;

namespace Ixtarex.Sequences
{
    [AttributeUsage(AttributeTargets.Class |
                    AttributeTargets.Method |
                    AttributeTargets.Property |
                    AttributeTargets.Event)]
    public class ScriptableAttribute : Attribute
    {
        public ScriptableAttribute()
        {
            Name = null;
        }

        public ScriptableAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

}
