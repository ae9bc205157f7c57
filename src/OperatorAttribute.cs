/*
 * Tags an operator token class with the symbol, such as "+", that TokenFactory registers it under.
 */
using System;

namespace Ixtarex.Sequences
{
    [AttributeUsage(AttributeTargets.Class)]
    public class OperatorAttribute : Attribute
    {
        public string Name { get; private set; }

        public OperatorAttribute(string displayName)
            : base()
        {
            this.Name = displayName;
        }
    }
}
