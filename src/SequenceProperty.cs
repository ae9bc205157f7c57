/*
 * Holds one named, typed value of a block, either stored in the object itself or read and written
 * through reflection on a property of the owning Block. A standalone property may be bound to a
 * Parameter connection, in which case Evaluate asks the connection for the value instead of
 * returning the stored one. ParseAs and CanParse cover the same set of types for turning text into
 * values, and the generic subclass adds typed wrappers over the untyped members.
 */
using System;
using System.Reflection;
using System.Linq;
using System.Globalization;

namespace Ixtarex.Sequences
{
    public class SequenceProperty
    {
        public string Name { get; private set; }
        public bool CanConnect { get { return Connection != null; } }
        
        public Type PropertyType { get; private set; }
        /// <summary>
        /// When the object is built from a PropertyInfo, reads and writes go through reflection on
        /// the owning block; otherwise they use the stored field.
        /// </summary>
        public object ImmediateValue
        {
            get
            {
                if (propertyInfo != null)
                {
                    return propertyInfo.GetValue(instance, null);
                }
                return immediateValue;
            }
            set
            {
                if (propertyInfo == null)
                {
                    immediateValue = value;
                }
                else
                {
                    propertyInfo.SetValue(instance, value, null);
                }
            }
        }

        private PropertyInfo propertyInfo;
        private Block instance;
        private object immediateValue;

        public SequenceProperty(Type type, string name, Connection connection = null)
        {
            // Only Parameter connections may back a property; any other connection type throws
            // SequenceException.
            if (connection != null && connection.Type != ConnectionType.Parameter)
             {
                 throw new SequenceException("Invalid connection type for property");                
             }
            Name = name;
            // A supplied connection makes Evaluate read from it. UseConnection stays settable, so
            // a caller can fall back to ImmediateValue.
            UseConnection = !(connection == null);
            Connection = connection;
            PropertyType = type;
        }

        public SequenceProperty(PropertyInfo propertyInfo, Block instance)
        {
            this.propertyInfo = propertyInfo;
            this.instance = instance;
            // The property must carry at least one BlockPropertyAttribute, or indexing the empty
            // array throws. The attribute's Name takes precedence over the property name, and
            // reflection-built properties have no connection.
            BlockPropertyAttribute[] attributes = (BlockPropertyAttribute[])propertyInfo.GetCustomAttributes(typeof(BlockPropertyAttribute), true);
            Name = attributes[0].Name ?? propertyInfo.Name;
            PropertyType = propertyInfo.PropertyType;
        }

        public object Evaluate(IScriptContext context)
        {
            if (UseConnection) // Should it evaluate the expression or return the value itself?
            {
                return Connection.GetValue(context);
            }
            return ImmediateValue;
        }
        public bool UseConnection { get; set; }

        public Connection Connection { get; private set; }

        public void FromString(string str)
        {
            // For unsupported types ParseAs returns null, and that null is stored.
            ImmediateValue = ParseAs(PropertyType, str);
        }

        public override string ToString()
        {
            // A null value prints as an empty string.
            return Convert.ToString(ImmediateValue);
        }

        public static object ParseAs(Type type, string str)
        {
            if (type == typeof(string))
            {
                return str;
            }
            else if (type == typeof(string[]))
            {
                // For example, "a, b ,c" gives ["a","b","c"].
                string[] arr = str.Split(new char[] { ',' });
                return arr.Select(s => s.Trim()).ToArray();
            }
            else if (type == typeof(int))
            {
                // Invalid numbers throw FormatException rather than falling back to a default.
                return int.Parse(str, CultureInfo.InvariantCulture);
            }
            else if (type == typeof(float))
            {
                return float.Parse(str, CultureInfo.InvariantCulture);
            }
            else if (type == typeof(bool))
            {
                return bool.Parse(str);
            }
            else if (type == typeof(InstanceField))
            {
                return new InstanceField(str);
            }
            else if (type == typeof(ClassField))
            {
                return new ClassField(str);
            }
            else if (type == typeof(PropertyField))
            {
                return new PropertyField(str);
            }
            else if (type == typeof(MethodField))
            {
                return new MethodField(str);
            }
            else if (type == typeof(EventField))
            {
                return new EventField(str);
            }
            else if (type.IsEnum)
            {
                // Enum names are matched case-sensitively.
                return Enum.Parse(type, str);
            }
            return null;
        }

        /// <summary>
        /// Lists exactly the types ParseAs converts, so a true result means ParseAs supports the
        /// type.
        /// </summary>
        public static bool CanParse(Type type)
        {
            return type == typeof(string) ||
                   type == typeof(string[]) ||
                   type == typeof(int) ||
                   type == typeof(float) ||
                   type == typeof(bool) ||
                   type == typeof(InstanceField) ||
                   type == typeof(ClassField) ||
                   type == typeof(PropertyField) ||
                   type == typeof(MethodField) ||
                   type == typeof(EventField) ||
                   type.IsEnum;
        }
    }

    public class SequenceProperty<T> : SequenceProperty
    {
        public SequenceProperty(string name, Connection connection)
            : base(typeof(T), name, connection)
        {
            ImmediateValue = default(T);
        }

        /// <summary>
        /// Hides the base member, so code holding a plain SequenceProperty gets the untyped value.
        /// Casting a stored null to a value type T throws.
        /// </summary>
        public new T ImmediateValue
        {
            get { return (T)base.ImmediateValue; }
            set { base.ImmediateValue = value; }
        }

        public new T Evaluate(IScriptContext context)
        {
            return (T)base.Evaluate(context);
        }
    }
}
