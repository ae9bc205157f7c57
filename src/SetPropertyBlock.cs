/*
 * Writes a value from the "value" parameter into a public instance property of an object that the
 * script owner finds by instance name and class name, then continues through "out". Init with a
 * context tries the lookup without throwing and, when it succeeds, retypes the value connection to
 * the property's type. Run repeats the lookup, this time throwing on failure, if nothing is cached
 * yet. Editing any of the three names raises that name's own event and then OnChanged.
 */
namespace Ixtarex.Sequences
{
    using System;
    using System.Reflection;

    [SequenceBlock("Set property", "Action")]
    public class SetPropertyBlock : ActionBlock
    {
        public SetPropertyBlock()
        {
            // Empty strings convert to wrappers whose Value is empty, so ResolveProperty can read
            // .Value before any name is set.
            this.instanceName = "";
            this.className = "";
            this.propertyName = "";
            this.InConnection = AddInput("in");
            this.OutConnection = AddOutput("out");
            this.ValueConnection = AddParameter("value", typeof(object));
            this.Text = "Set property";
        }

        public override void Init()
        {
            base.Init();
        }

        public override void Init(IScriptContext context)
        {
            // Without a context or owner, ResolveProperty would dereference null, so resolution is
            // left for Run.
            if (context == null || context.GetScriptOwner() == null)
            {
                return;
            }
            this.ResolveProperty(context, false);
        }

        public override RunResult Run(Connection input, IScriptContext context)
        {
            // Resolving with errors on either throws or leaves obj set and property found, which
            // the write below relies on.
            if (this.obj == null || this.property == null)
            {
                this.ResolveProperty(context, true);
            }

            if (this.obj != null)
            {
                object value = this.ValueConnection.GetValue(context);

                // PropertyInfo.SetValue does not convert float to int, so a float going to an
                // Int32 property is floored first: 3.9f becomes 3 and -0.5f becomes -1. Other type
                // pairs reach SetValue unchanged.
                if (value is float && this.property.PropertyType.Name == "Int32")
                {
                    value = (int)(Math.Floor((float)value));
                }

                this.property.SetValue(this.obj, value, null);
                return new RunResult(OutConnection, true, false);
            }

            return RunResult.Pending;
        }

        private void ResolveProperty(IScriptContext context, bool throwException = true)
        {
            this.obj = context.GetScriptOwner().GetGameObjectComponent(this.InstanceName.Value, this.ClassName.Value);
            if (this.obj != null)
            {
                // Only public instance properties match; a static or non-public one gives null,
                // which makes Run throw.
                this.property = this.obj.GetType().GetProperty(this.PropertyName.Value, BindingFlags.Instance | BindingFlags.Public);
                if (throwException && this.property == null)
                {
                    throw new SequenceException("Property " + this.className.Value + "." + this.propertyName.Value + ", instance \"" + this.InstanceName.Value + "\", does not exist");
                }
                if (this.property != null)
                {
                    // Lets the value connection advertise the property's type once that type is
                    // known.
                    this.ValueConnection.DataType = this.property.PropertyType;
                }
                return;
            }
            if (throwException)
            {
                throw new SequenceException("Object " + this.ClassName.Value + ", instance \"" + this.InstanceName.Value + "\", does not exist");
            }
        }

        protected virtual void OnInstanceNameChanged()
        {
            // Copying the delegate first means a handler removed between the null check and the
            // call cannot cause a null invocation.
            EventHandler<EventArgs> handler = this.InstanceNameChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
            this.OnChanged();
        }

        protected virtual void OnTypeNameChanged()
        {
            EventHandler<EventArgs> handler = this.TypeNameChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
            this.OnChanged();
        }

        protected virtual void OnPropertyNameChanged()
        {
            EventHandler<EventArgs> handler = this.PropertyNameChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
            this.OnChanged();
        }

        [BlockProperty()]
        public InstanceField InstanceName
        {
            get
            {
                return this.instanceName;
            }
            set
            {
                this.instanceName = value;
                this.OnInstanceNameChanged();
            }
        }

        [BlockProperty()]
        public ClassField ClassName
        {
            get
            {
                return this.className;
            }
            set
            {
                this.className = value;
                this.OnTypeNameChanged();
            }
        }

        [BlockProperty()]
        public PropertyField PropertyName
        {
            get
            {
                return this.propertyName;
            }
            set
            {
                this.propertyName = value;
                this.OnPropertyNameChanged();
            }
        }

        public event EventHandler<EventArgs> InstanceNameChanged;

        public event EventHandler<EventArgs> TypeNameChanged;

        public event EventHandler<EventArgs> PropertyNameChanged;

        private InstanceField instanceName;

        private ClassField className;

        private PropertyField propertyName;

        public Connection InConnection { get; private set; }

        public Connection OutConnection { get; private set; }
        public Connection ValueConnection { get; private set; }

        private object obj;
        private PropertyInfo property;

    }
}
