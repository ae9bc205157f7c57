using System;

namespace Ixtarex.Sequences
{
	/// <summary>
	/// Property attribute to mark block properties.
	/// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class BlockPropertyAttribute : Attribute
    {
        /// <summary>
        /// Unlike the named constructor, this one leaves DefaultConnectionVisibility false.
        /// </summary>
        public BlockPropertyAttribute()
        {
            Name = null;
            AllowConnection = false;
            DefaultConnectionVisibility = false;
        }

        /// <summary>
        /// DefaultConnectionVisibility defaults to true here, but to false with the parameterless
        /// constructor.
        /// </summary>
        public BlockPropertyAttribute(string name, bool allowConnection = false, bool defaultConnectionVisibility = true)
        {
            Name = name;
            AllowConnection = allowConnection;
            DefaultConnectionVisibility = defaultConnectionVisibility;
        }

        public string Name { get; set; }
        public bool AllowConnection { get; private set; }
        public bool DefaultConnectionVisibility { get; private set; }
    }

	/// <summary>
	/// Parameter attribute to use on block properties.
	/// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class BlockParameterAttribute : Attribute
    {
        /// <summary>
        /// Every flag starts true; callers switch them off through named property arguments.
        /// </summary>
        public BlockParameterAttribute()
        {
            Name = null;
            AllowConnection = true;
            AllowImmediate = true;
            DefaultConnectionVisibility = true;
        }

        /// <summary>
        /// Chains to this() so the flags keep their true defaults and only Name changes.
        /// </summary>
        public BlockParameterAttribute(string name) : this()
        {
            Name = name;
        }

        public string Name { get; set; }
        public bool AllowConnection { get; set; }
        public bool AllowImmediate { get; set; }
        public bool DefaultConnectionVisibility { get; set; }
    }


	/// <summary>
	/// Result attribute to use on block properties.
	/// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class BlockResultAttribute : Attribute
    {
        public BlockResultAttribute()
        {
            Name = null;
        }

        public BlockResultAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

	/// <summary>
	/// Entry attribute to use on methods.
	/// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple=true)]
    public class BlockEntryAttribute : Attribute
    {
        public BlockEntryAttribute()
        {
            Name = null;
        }

        public BlockEntryAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

	/// <summary>
	/// Attribute to use on block class definition. Holds custom output names.
	/// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BlockOutputsAttribute : Attribute
    {
        /// <summary>
        /// With no arguments, OutputNames is an empty array, not null.
        /// </summary>
        public BlockOutputsAttribute(params string[] outputNames)
        {
            OutputNames = outputNames;
        }

        public string[] OutputNames { get; private set; }
    }

	/// <summary>
	/// Attribute to define if a block or property can be changed through the editor.
	/// </summary>
    public class EditableAttribute : Attribute
    {
        /// <summary>
        /// Omitting the argument leaves the target editable.
        /// </summary>
        public EditableAttribute(bool readOnly = false)
        {
            ReadOnly = readOnly;
        }

        public bool ReadOnly { get; private set; }
    }


	/// <summary>
	/// Attribute to define the default domain to use on the block definition.
	/// </summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = false)]
    public class DefaultSequenceDomainAttribute : Attribute
    {
        public DefaultSequenceDomainAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }
}
