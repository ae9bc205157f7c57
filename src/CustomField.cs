/*
 * Wraps name strings in distinct types so that a block property can state which kind of name it
 * holds: instance, class, property, method or event. Implicit conversions from string let callers
 * assign plain text, and explicit casts or ToString give the text back.
 */
namespace Ixtarex.Sequences
{
    public class CustomField
    {
        public CustomField(string value)
        {
            this.Value = value;
        }

        public static implicit operator CustomField(string value)
        {
            // Lets a string be used wherever a CustomField is expected, so CustomField f =
            // "Player"; compiles and creates a new wrapper each time.
            return new CustomField(value);
        }

        public static explicit operator string(CustomField customField)
        {
            return customField.Value;
        }

        public override string ToString()
        {
            return this.Value;
        }

        /// <summary>
        /// Only the constructor sets this, so a wrapper never changes and assigning a new name
        /// means creating a new wrapper.
        /// </summary>
        public string Value { get; private set; }
    }

    public class InstanceField : CustomField
    {
        public InstanceField(string value)
            : base(value)
        {
        }

        /// <summary>
        /// Each subclass declares its own conversions because the base operator yields a
        /// CustomField, which cannot be assigned to an InstanceField-typed property without a cast.
        /// </summary>
        public static implicit operator InstanceField(string value)
        {
            return new InstanceField(value);
        }

        public static explicit operator string(InstanceField instanceField)
        {
            return instanceField.Value;
        }
    }

    public class ClassField : CustomField
    {
        public ClassField(string value)
            : base(value)
        {
        }

        /// <summary>
        /// Follows the InstanceField pattern, so ClassName = "Enemy" compiles.
        /// </summary>
        public static implicit operator ClassField(string value)
        {
            return new ClassField(value);
        }

        public static explicit operator string(ClassField classField)
        {
            return classField.Value;
        }
    }

    public class PropertyField : CustomField
    {
        public PropertyField(string value)
            : base(value)
        {
        }

        public static implicit operator PropertyField(string value)
        {
            return new PropertyField(value);
        }

        public static explicit operator string(PropertyField propertyField)
        {
            return propertyField.Value;
        }
    }

    public class MethodField : CustomField
    {
        public MethodField(string value)
            : base(value)
        {
        }

        public static implicit operator MethodField(string value)
        {
            return new MethodField(value);
        }

        public static explicit operator string(MethodField methodField)
        {
            return methodField.Value;
        }
    }

    public class EventField : CustomField
    {
        public EventField(string value)
            : base(value)
        {
        }

        public static implicit operator EventField(string value)
        {
            return new EventField(value);
        }

        public static explicit operator string(EventField eventField)
        {
            return eventField.Value;
        }
    }
}
