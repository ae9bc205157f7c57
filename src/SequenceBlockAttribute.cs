using System;

namespace Ixtarex.Sequences
{
	/// <summary>
	/// Class attribute to identify the class as a sequence block.
	/// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class SequenceBlockAttribute : Attribute
    {
        /// <summary>
        /// Name and Category stay null when the block is marked without arguments.
        /// </summary>
        public SequenceBlockAttribute()
        {
            Name = null;
            Category = null;
        }

        /// <summary>
        /// Category is optional and stays null when omitted.
        /// </summary>
        public SequenceBlockAttribute(string name, string category = null)
        {
            Name = name;
            Category = category;
        }

        public string Name { get; private set; }
        public string Category { get; private set; }
    }
}
