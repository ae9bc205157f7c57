/*
 * Listens to a .NET event on a named component and turns each firing into an EventTriggered
 * notification carrying the event-args values. Editing a block property raises its own changed
 * event and calls OnChanged, and Init() runs from the Changed handler. Init() resolves the sender
 * type and EventInfo by class and event name, then rebuilds the result connections from the args
 * properties. Init(IScriptContext) must follow to build the handler delegate and find Sender,
 * before Bind attaches the handler and Unbind detaches it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Ixtarex.Sequences
{	
	[SequenceBlock("Event", null)]
	public class EventBlock : ScriptBlock
	{
		private EventField eventName = "";
		private ClassField senderClassName = "";
		private InstanceField senderInstanceName = "";
        /// <summary>
        /// Maps each result connection to the event-args property whose value it carries; filled by
        /// Init() and read on every firing.
        /// </summary>
        private Dictionary<Connection, PropertyInfo> propertyBindings;
        private EventInfo eventInfo;
        /// <summary>
        /// Guards Bind and Unbind, so the handler is attached at most once and is removed only
        /// while attached.
        /// </summary>
        private bool isBound = false;
        private Delegate handler;
        private Type senderType;
		
		public event EventHandler<EventArgs> EventNameChanged = delegate {};
		public event EventHandler<EventArgs> SenderClassNameChanged = delegate {};
		public event EventHandler<EventArgs> SenderInstanceNameChanged = delegate {};
        public event EventHandler<EventArgs> StatesChanged = delegate { };
		
		[BlockProperty()]
		public EventField EventName
		{
			get { return eventName; }
			
			set
			{
				eventName = value;
				OnEventNameChanged();
			}
		}
		
		[BlockProperty()]
		public ClassField SenderClassName
		{
			get { return senderClassName; }
			
			set
			{
				senderClassName = value;
				OnSenderClassNameChanged();
			}
		}
		
		[BlockProperty()]
		public InstanceField SenderInstanceName
		{
			get { return senderInstanceName; }
			
			set
			{
				senderInstanceName = value;
				OnSenderInstanceNameChanged();
			}
		}

        /// <summary>
        /// Round-trips through StatesList: the setter splits on commas and trims each part, and the
        /// getter joins with ", ". For example "a ,b,  c" becomes a, b, c and reads back as "a, b,
        /// c"; an empty string gives one empty entry, and a null value throws from Split.
        /// </summary>
        [BlockProperty()]
        public string States
        {
            get
            {
                return string.Join(", ", StatesList.ToArray());
            }

            set
            {
                string[] states = value.Split(',');
                this.StatesList = states.Select(s => s.Trim()).ToList();
                OnStatesChanged();
            }
        }

        public event EventTriggeredEventHandler EventTriggered;

        public object Sender
        {
            get;
            private set;
        }

        public List<string> StatesList { get; set; }

        public Connection OutConnection { get; private set; }
        public Connection TimeConnection { get; private set; }
		
		public EventBlock() : base()
		{
            this.StatesList = new List<string>();
			this.OutConnection = AddOutput("out");
            this.TimeConnection = AddParameter("Time", typeof(float));

            // Init() runs from here whenever Changed is raised, so edits to the block properties
            // rebuild the connections.
            this.Changed += new EventHandler(EventBlock_Changed);
		}
		
		public override void Init ()
		{
            if (EventName == null)
            {
                return;
            }

            // Assigning States to itself trims the stored entries; DisableOnChangeEvent is set
            // around it because the setter calls OnChanged.
            if (States.Contains(','))
            {
                //retrigger to clean states
                DisableOnChangeEvent = true;
                States = States;
                DisableOnChangeEvent = false;
            }

            this.Text = EventName.Value;

            // A missing class name, type or event ends Init() quietly without rebuilding
            // connections; only an unsupported handler shape throws.
            if (SenderClassName == null || SenderClassName.Value == "")
            {
                return;
            }

            senderType = SequenceReflection.Instance.GetType(SenderClassName.Value);

            if (senderType == null)
            {
                return;
            }

            eventInfo = SequenceReflection.Instance.GetEvent(SenderClassName.Value, EventName.Value);

            if (eventInfo == null)
            {
                return;
            }

            List<PropertyInfo> outerProperties = new List<PropertyInfo>();
            
            MethodInfo mInfo = eventInfo.EventHandlerType.GetMethod("Invoke");
            ParameterInfo[] mParams = mInfo.GetParameters();

                // Only handlers shaped like (object, EventArgs-derived) are accepted. The fixed
                // Info, out and Time connections are kept, and one Result connection is added per
                // public instance property of the args type; a plain EventArgs has none, so just
                // the three fixed connections remain.
                if (mParams.Length == 2 && mParams[0].ParameterType == typeof(object) && typeof(EventArgs).IsAssignableFrom(mParams[1].ParameterType))
                {
                    List<Connection> refreshedConnections = new List<Connection>() { this.InfoConnection, OutConnection, TimeConnection };
                    Type propType = mParams[1].ParameterType;

                    PropertyInfo[] propInfo = propType.GetProperties(BindingFlags.Instance | BindingFlags.Public);
                    List<PropertyInfo> properties = new List<PropertyInfo>(propInfo);

                    foreach (PropertyInfo pInfo in properties)
                    {
                        Connection c = new Connection(pInfo.Name, this, ConnectionType.Result, pInfo.PropertyType);

                        refreshedConnections.Add(c);
                        outerProperties.Add(pInfo);

                    }

                    this.RefreshConnections(refreshedConnections);
                    propertyBindings = new Dictionary<Connection, PropertyInfo>();

                    // Keys are looked up by name in Connections after the refresh; a name that
                    // isn't found would give a null key and a repeated one a duplicate key, and
                    // Add throws on both.
                    foreach (PropertyInfo outProperty in outerProperties)
                    {
                       
                        Connection outC = this.Connections.FirstOrDefault(c => c.Name == outProperty.Name);
                        propertyBindings.Add(outC, outProperty);
                    }
                }
                else
                {
                    throw new SequenceException("Event type not supported.");
                }
		}

        public override void Init(IScriptContext context)
        {
            

            if(context == null || senderType == null || eventInfo == null)
            {
                return;
            }

            if(context.GetScriptOwner() == null)
            {
                return;
            }
            // NonPublic is needed because event_Triggered is private, and the final true makes
            // CreateDelegate throw instead of returning null. Its (object, EventArgs) signature
            // binds to handlers with a more derived args type through parameter contravariance.
            MethodInfo mInfo = this.GetType().GetMethod("event_Triggered", BindingFlags.Instance | BindingFlags.NonPublic);

            handler = Delegate.CreateDelegate(eventInfo.EventHandlerType, this, mInfo, true);

            // Sender is looked up on the script owner by instance name and the sender type's full
            // name; Bind later attaches the handler to this object.
            Sender = context.GetScriptOwner().GetGameObjectComponent(SenderInstanceName.Value, senderType.FullName);
        }
        
        /// <summary>
        /// Needs handler and Sender from Init(IScriptContext); calls while already bound do
        /// nothing.
        /// </summary>
        public void Bind(IScriptContext context)
        {
            if (!isBound)
            {
                if(eventInfo == null)
                {
                    throw new SequenceException("Event " + eventName + " in " + senderClassName + " does not exist");
                }

                eventInfo.AddEventHandler(Sender, handler);

                isBound = true;
            }
        }

        public void Unbind()
        {
            if (isBound)
            {
                eventInfo.RemoveEventHandler(Sender, handler);
                isBound = false;
            }
        }

        /// <summary>
        /// Nothing happens when no one listens. Each bound property is read from the event args by
        /// reflection at the moment of firing.
        /// </summary>
        void event_Triggered(object sender, EventArgs e)
        {
            if (EventTriggered != null)
            {
                var outParams = propertyBindings.ToDictionary(b => b.Key, v => v.Value.GetValue(e, null));

                EventTriggered(this, new EventTriggeredEventArgs(OutConnection, TimeConnection, outParams));
            }
        }

        void EventBlock_Changed(object sender, EventArgs e)
        {
            // The handler is detached while Init() runs, so any Changed raised inside it can't
            // re-enter this method.
            this.Changed -= EventBlock_Changed;
            Init();
            this.Changed += new EventHandler(EventBlock_Changed);
        }
		
		protected virtual void OnEventNameChanged()
		{
			EventNameChanged(this, EventArgs.Empty);
            OnChanged();
		}

        protected virtual void OnSenderClassNameChanged()
		{
			SenderClassNameChanged(this, EventArgs.Empty);
            OnChanged();
		}
		
		protected virtual void OnSenderInstanceNameChanged()
		{
			SenderInstanceNameChanged(this, EventArgs.Empty);
            OnChanged();
		}

        protected virtual void OnStatesChanged()
        {
            StatesChanged(this, EventArgs.Empty);
            OnChanged();
        }
	}
}
