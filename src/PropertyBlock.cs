using System;
using System.Linq;
using System.Reflection;

namespace Ixtarex.Sequences
{
    /// <summary>
    /// Represents a block that obtains a property value.
    /// </summary>
    [SequenceBlock("Property", "Value")]
    public class PropertyBlock : ValueBlock
    {
        InstanceField instanceName;
        ClassField className;
        PropertyField propertyName;
        Connection getConnection;
        Connection setConnection;
        /// <summary>
        /// obj and property stay null until Init(IScriptContext) resolves them, and Get, Set and
        /// DataType depend on that.
        /// </summary>
        object obj;
        PropertyInfo property;

        /// <summary>
        /// Emitted when the InstanceName has changed.
        /// </summary>
        public event EventHandler<EventArgs> InstanceNameChanged;

        /// <summary>
        /// Emitted when the TypeName has changed.
        /// </summary>
        public event EventHandler<EventArgs> TypeNameChanged;

        /// <summary>
        /// Emitted when the PropertyName has changed.
        /// </summary>
        public event EventHandler<EventArgs> PropertyNameChanged;

        /// <summary>
        /// Represents a "get" connection that can be used to read the property value.
        /// </summary>
        public Connection GetConnection { get { return getConnection; } }

        /// <summary>
        /// Represents the "set" connection that can be used to set a value to the property.
        /// </summary>
        public Connection SetConnection { get { return setConnection; } }

        /// <summary>
        /// Fields are assigned directly, so no name events fire here. AddResult and AddParameter
        /// each raise Changed, but the self-subscription is attached after them, so Init() does not
        /// run during construction.
        /// </summary>
        public PropertyBlock()
        {
            instanceName = "";
            className = "";
            propertyName = "";
            // The get result starts with no data type, while the set parameter accepts object.
            getConnection = AddResult("get", null);
            setConnection = AddParameter("set", typeof(object));
            Changed += PropertyBlock_Changed;
            property = null;
            obj = null;
        }

        /// <summary>
        /// Listens to its own Changed event and updates the connections/text
        /// </summary>
        void PropertyBlock_Changed(object sender, EventArgs e)
        {
            // Detaching while Init runs keeps any Changed raised from within Init from re-entering
            // this handler recursively.
            Changed -= PropertyBlock_Changed;
            Init();
            Changed += PropertyBlock_Changed;
        }

        /// <summary>
        /// Updates the block text with the full name of the expression (including object name, type, etc).
        /// </summary>
        public override void Init()
        {
            base.Init();
            // Text follows FullName, e.g. "Tag:Scripts.Life:Player", or "Scripts.Life:Player" when
            // InstanceName is empty.
            Text = FullName;
        }

        /// <summary>
        /// Searches for the property getter and setter in the class type specified in the class name.
        /// If ClassName doesn't exist or the component wasn't attached to the selected InstanceName, throw SequenceException.
        /// <br>Example:</br>
        /// <br>PropertyBlock prop = (PropertyBlock)SequenceEditor.Instance.AddBlock("Property", 100, 10); //if the SequenceController component is attached to an object called "Tag",
        /// prop.InstanceName = "Tag";</br>
        /// <br>prop.ClassName = "Scripts.Life"; //the class Scripts.Life has a property called Player.</br>
        /// <br>prop.PropertyName = "Player";</br> 
        /// </summary>
        public override void Init(IScriptContext context)
        {
            // Without a context or owner the block is left unresolved; Get and Set need a prior
            // successful resolution.
            if (context == null || context.GetScriptOwner() == null)
            {
                return;
            }
            // Looks up the component by instance and class name. A null result is reported as a
            // SequenceException.
            obj = context.GetScriptOwner().GetGameObjectComponent(InstanceName.Value, ClassName.Value);
            if (obj != null)
            {
                // Only public instance properties are matched, by exact case-sensitive name, so
                // static or non-public ones count as missing.
                property = obj.GetType().GetProperty(PropertyName.Value, BindingFlags.Instance | BindingFlags.Public);
                if (property == null)
                {
                    throw new SequenceException("Property " + FullName + " does not exist");
                }
            }
            else
            {
                throw new SequenceException("Object " + ClassName.Value + ", instance \"" + InstanceName.Value + "\", does not exist");
            }
        }

        /// <summary>
        /// Gets the data type of the block.
        /// </summary>
        public override Type DataType
        {
            get
            {
                // Until Init(IScriptContext) succeeds, the type is reported as object.
                if (property != null)
                {
                    return property.PropertyType;
                }
                return typeof(object);
            }
        }

        /// <summary>
        /// Gets or sets the instance/object/variable that holds an instance of the class in [ClassName]. The GetGameObject method is used to obtain this instance. I.E. if you want to attach the block to the same object that has the sequence controller attached to it,
        /// otherwise you need to pass the name of the object so the block can do a search in the scene looking for an object/variable with that name. You could attach the sequence controller component and also attach a Tag component (some kind of dummy component, just used as a reference point),
        /// then use InstanceName "Tag" so the block will look for that specific instance of the object attached to the "Tag" component.
        /// For instance, if your LifeController (monobehaviour derivate) of your hero is attached to an object "Player", the LifeController object might be called "PlayerComponent3912" so you would try to search for this object instead, but the InstanceName property might be "Player" so it will always search for the "Player" object which has the LifeController component attached.
        /// /// In general, as the user is usually unaware of the object names, the blocks are attached to an object called "Controller".
        /// Other users can attach a "Tag" component to other objects so they can get the names after some way of labelling (from InstanceNameChanged).
        /// </summary>
        [BlockProperty]
        public InstanceField InstanceName
        {
            get
            {
                return instanceName;
            }
            set
            {
                // Every assignment raises the events, even when the value is unchanged, and
                // through OnChanged leads to Init() refreshing Text.
                instanceName = value;
                OnInstanceNameChanged();
            }
        }

        /// <summary>
        /// Gets or sets the class type where the variable, method, etc, is, for example "Scripts.MyClass".
        /// </summary>
        [BlockProperty]
        public ClassField ClassName
        {
            get
            {
                return className;
            }
            set
            {
                className = value;
                OnTypeNameChanged();
            }
        }

        /// <summary>
        /// Gets or sets the property name that holds the getter and setter definitions. For example "MyProperty".
        /// </summary>
        [BlockProperty]
        public PropertyField PropertyName
        {
            get
            {
                return propertyName;
            }
            set
            {
                propertyName = value;
                OnPropertyNameChanged();
            }
        }

        /// <summary>
        /// Gets the full property namespace, which includes instance/object name (optional), type name (full namespace) and property name, for example "MyInstance:Scripts.MyClass:MyProperty".
        /// </summary>
        public string FullName
        {
            get
            {
                if (PropertyName == null || PropertyName == null)
                {
                    return "";
                }

                // The instance part is dropped when empty, giving two segments instead of three.
                if (InstanceName != null && !string.IsNullOrEmpty(InstanceName.Value))
                {
                    return InstanceName.Value + ":" + ClassName.Value + ":" + PropertyName.Value;
                }
                else
                {
                    return ClassName.Value + ":" + PropertyName.Value;
                }
            }
            set
            {
                // Expects "instance:class:property" or "class:property". A value without ':' has
                // no second segment and throws. Segments beyond the third are ignored. Fields are
                // written directly, so no change events fire and Text is not refreshed.
                string[] splitted = value.Split(':');
                if (splitted.Count() > 2)
                {
                    instanceName = splitted[0];
                    className = splitted[1];
                    propertyName = splitted[2];
                }
                else
                {
                    // A two-part name resolves to instance "this", so setting
                    // "Scripts.Life:Player" and reading FullName back gives
                    // "this:Scripts.Life:Player".
                    instanceName = "this";
                    className = splitted[0];
                    propertyName = splitted[1];
                }
            }
        }
        /// <summary>
        /// Raises the InstanceNameChanged event and sends an event notification to block subscribers.
        /// </summary>
        protected virtual void OnInstanceNameChanged()
        {
            // The specific event fires before OnChanged, which is what triggers Init() through
            // PropertyBlock_Changed.
            if (InstanceNameChanged != null)
            {
                InstanceNameChanged(this, EventArgs.Empty);
            }
            OnChanged();
        }

        /// <summary>
        /// Raises the TypeNameChanged event and sends an event notification to block subscribers.
        /// </summary>
        protected virtual void OnTypeNameChanged()
        {
            if (TypeNameChanged != null)
            {
                TypeNameChanged(this, EventArgs.Empty);
            }
            OnChanged();
        }

        /// <summary>
        /// Raises the PropertyNameChanged event and sends an event notification to block subscribers.
        /// </summary>
        protected virtual void OnPropertyNameChanged()
        {
            if (PropertyNameChanged != null)
            {
                PropertyNameChanged(this, EventArgs.Empty);
            }
            OnChanged();
        }

        /// <summary>
        /// Sets the value of the property getter. (Sets a value to this block).
        /// </summary>
        public override void Set(IScriptContext context, object value)
        {
            object newValue = value;
            // Float values written to an int property are floored, so 2.7f stores 2 and -2.7f
            // stores -3. Other type mismatches are passed to SetValue unchanged.
            if(value is float && property.PropertyType.Name == "Int32") // unity shenanigans
            {
                newValue = (int)Math.Floor((float)value);
            }
            property.SetValue(obj, newValue, null);
        }

        /// <summary>
        /// Gets the value from the property getter. (Reads a value from this block).
        /// </summary>
        public override object Get(IScriptContext context)
        {
            // Reads from the component resolved by Init(IScriptContext).
            return property.GetValue(obj, null);
        }

        /// <summary>
        /// True (the property value can be written).
        /// </summary>
        public override bool CanWrite
        {
            get
            {
                return true;
            }
        }
    }
}
