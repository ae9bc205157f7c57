/*
 * Action block that reads a public instance property from a component of the script owner and puts
 * the value on its result connection before continuing. The component is found by instance and
 * class name, the property by name; both are resolved lazily and cached in obj and property for
 * later runs. Editing any of the three names raises its specific event and then the general
 * Changed event, whose handler reruns Init.
 */
using System;
using System.Reflection;

namespace Ixtarex.Sequences
{
    [SequenceBlock("Get property", "Action")]
    public class GetPropertyBlock : ActionBlock
    {
        private InstanceField instanceName;
        private ClassField className;
        private PropertyField propertyName;

        public event EventHandler<EventArgs> InstanceNameChanged;

        public event EventHandler<EventArgs> TypeNameChanged;

        public event EventHandler<EventArgs> PropertyNameChanged;

        private object obj;
        private PropertyInfo property;

        public GetPropertyBlock()
        {
            // The string literals rely on implicit conversions to the field types, leaving each
            // name empty until edited.
            instanceName = "";
            className = "";
            propertyName = "";

            InConnection = AddInput("in");
            OutConnection = AddOutput("out");
            ResultConnection = AddResult("value", typeof(object));
            Changed += GetPropertyBlock_Changed;

            Text = "Get property";

            obj = null;
            property = null;
        }

        private void GetPropertyBlock_Changed(object sender, EventArgs e)
        {
            // Unsubscribing during Init keeps any Changed event raised by Init from re-entering
            // this handler recursively.
            Changed -= GetPropertyBlock_Changed;
            Init();
            Changed += GetPropertyBlock_Changed;
        }

        public override void Init()
        {
            base.Init();
        }

        /// <summary>
        /// Resolves eagerly when a context is available but without throwing, so a missing object
        /// or property at setup is tolerated until Run.
        /// </summary>
        public override void Init(IScriptContext context)
        {
            if (context == null || context.GetScriptOwner() == null)
            {
                return;
            }

            ResolveProperty(context, false);
        }

        public override RunResult Run(Connection input, IScriptContext context)
        {
            // Resolution is attempted only while something is uncached; once both are found, later
            // runs reuse them without looking them up again.
            if (obj == null || property == null)
            {
                ResolveProperty(context);
            }
            if (obj != null)
            {
                object result = property.GetValue(obj, null);
                ResultConnection.SetValue(result, context);
                return new RunResult(OutConnection);
            }
            return RunResult.Pending;
        }

        private void ResolveProperty(IScriptContext context, bool throwException = true)
        {
            // With throwException false, failures leave obj or property null instead of raising
            // SequenceException.
            obj = context.GetScriptOwner().GetGameObjectComponent(InstanceName.Value, ClassName.Value);
            if (obj != null)
            {
                property = obj.GetType().GetProperty(PropertyName.Value, BindingFlags.Public | BindingFlags.Instance);
                if (throwException && property == null)
                {
                    throw new SequenceException("Property " + className.Value + "." + propertyName.Value + ", instance \"" + InstanceName.Value + "\", does not exist");
                }
            }
            else if (throwException)
            {
                throw new SequenceException("Object " + ClassName.Value + ", instance \"" + InstanceName.Value + "\", does not exist");
            }
        }

        protected virtual void OnInstanceNameChanged()
        {
            // The specific event fires before OnChanged, so its subscribers see the new name
            // before the block's Init rerun.
            if (InstanceNameChanged != null)
            {
                InstanceNameChanged(this, EventArgs.Empty);
            }
            OnChanged();
        }

        protected virtual void OnTypeNameChanged()
        {
            if (TypeNameChanged != null)
            {
                TypeNameChanged(this, EventArgs.Empty);
            }
            OnChanged();
        }

        protected virtual void OnPropertyNameChanged()
        {
            if (PropertyNameChanged != null)
            {
                PropertyNameChanged(this, EventArgs.Empty);
            }
            OnChanged();
        }

        [BlockProperty]
        public InstanceField InstanceName
        {
            get { return instanceName; }
            // Setters do not compare old and new values, so every assignment, even of the same
            // name, raises both events.
            set
            {
                instanceName = value;
                OnInstanceNameChanged();
            }
        }

        [BlockProperty]
        public ClassField ClassName
        {
            get { return className; }
            set
            {
                className = value;
                OnTypeNameChanged();
            }
        }

        [BlockProperty]
        public PropertyField PropertyName
        {
            get { return propertyName; }
            set
            {
                propertyName = value;
                OnPropertyNameChanged();
            }
        }

        public Connection InConnection { get; private set; }
        public Connection OutConnection { get; private set; }
        public Connection ResultConnection { get; private set; }
    }


}
