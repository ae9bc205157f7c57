using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;

namespace Ixtarex.Sequences
{
    /// <summary>
    /// Represents a block that calls code from a method.
    /// To call the method, connect "in" and "out" to the script flow,
    /// and if the method requires parameters, use the other connections
    /// (start, stop, etc) to supply the values for the parameters.
    /// 
    /// There are 3 properties you must set before the block can work: ClassName, MethodName, and InstanceName.
    /// ClassName is the name of the class that holds the method. MethodName is the method name. InstanceName is the reference to the instance of the class. 
    /// If the method is static, the InstanceName will not be used. In fact, if the ClassName and MethodName are set, you do not need to touch
    /// this block because all the logic is defined in the "in" and "out" connections, and
    /// the parameters you want to input/output.
    /// 
    /// There are 2 special parameters:
    /// -If the method requires a parameter to be filled with an instance of a class, you must provide the class name by calling AddParameter and set a value to the output connections (don't forget to set the class name so the block knows the parameter type needed)
    /// -If the method requires a method callback, you must call AddParameter("callback", typeof(Action)), or the block won't remember the parameter is required.
    /// Then you can set the callback with .Invoke(callbackFunction).
    /// Sample code of how to fill the method callback.
    /// 
    /// Example:
    /// Create the block in the editor or in code:
    /// <code>
    /// MethodBlock block = (MethodBlock)SequenceEditor.Instance.AddBlock("Method", 10, 10);
    /// </code>
    /// Set properties:
    /// <code>
    /// block.ClassName = "Scripts.MyMethodClass";
    /// block.MethodName = "SetName";
    /// block.InstanceName = "MainController"; //if instance
    /// </code>
    /// Make sure that the class "Scripts.MyMethodClass" exists. You can create it in C# and call Prepare() to proceed, or you can create an empty class. 
    /// Save the project and go to subeditor Sequence Graphs mode. Select the created block and look at the inspector. There should be a list of classes that you previously saved with Prepare(). Go to use section and select Custom Blocks.
    /// There will appear a search bar so you can search for the class you want, in this case "Scripts.MyMethodClass" and select the methods you want to use. Save the project and open Sequence Graphs again. 
    /// Check back the block. There may appear more connections on the blocks/out connections. Setting the InstanceName, you select an instance from the list. The instance is taken from the current active scene, finding the game object specified in InstanceName, and searching for a component of the same type as the one specified in class name.
    /// 
    /// Code sample for a method with no parameters, where MyMethodClass is
    /// <code>
    /// class MyMethodClass
    /// {
    /// public void SetName()
    /// {
    /// Console.WriteLine("SetName");
    /// }
    /// 
    /// static public float GetMax()
    /// {
    /// return 2;
    /// }
    /// }
    /// </code>
    /// </summary>
    [SequenceBlock("Method", "Action")]
    public class MethodBlock : ActionBlock
    {
        private ClassField className;
        private MethodField methodName;
        private InstanceField instanceName;

        /// <summary>
        /// Emitted when the ClassName property has changed.
        /// </summary>
        public event EventHandler<EventArgs> ClassNameChanged;

        /// <summary>
        /// Emitted when the MethodName property has changed.
        /// </summary>
        public event EventHandler<EventArgs> MethodNameChanged;

        /// <summary>
        /// Emitted when the InstanceName property has changed.
        /// </summary>
        public event EventHandler<EventArgs> InstanceNameChanged;

        /// <summary>
        /// This is a lazy LINQ query over Connections, so each enumeration reflects the current
        /// connection list.
        /// </summary>
        private IEnumerable<Connection> parameterConnections;
        private Connection inConnection;
        private Connection outConnection;
        private Connection resultConnection;
        /// <summary>
        /// Keys are the connections created in Init. Run matches defaults by connection name, not
        /// by key object.
        /// </summary>
        private Dictionary<Connection, object> methodDefaultValues;
        /// <summary>
        /// Length of the argument array passed to Invoke. It counts Parameter and EventOutput
        /// connections but not Result connections.
        /// </summary>
        private int methodArgumentCount;
        /// <summary>
        /// Maps each event output to its result connection. Only EventOut&lt;T&gt; parameters get
        /// one.
        /// </summary>
        private Dictionary<Connection, Connection> eventOutResultConn;

        private object instance;
        private MethodInfo method;
        private Type classType;

        /// <summary>
        /// Represets the "in" connection.
        /// </summary>
        public Connection InConnection { get { return inConnection; } }
        /// <summary>
        /// Represents the "out" connection.
        /// </summary>
        public Connection OutConnection { get { return outConnection; } }

        public MethodBlock()
        {
            // These fields take strings through an implicit conversion. With empty names, Init
            // stops before any type lookup.
            instanceName = "";
            methodName = "";
            className = "";
            inConnection = AddInput("in");
            outConnection = AddOutput("out");
            resultConnection = AddResult("result", null);
            Changed += MethodBlock_Changed;
            methodDefaultValues = new Dictionary<Connection, object>();
        }

        /// <summary>
        /// Re-creates the block by generating new connections for the parameters of the method.
        /// Init() gets called when a property is changed.
        /// </summary>
        public override void Init()
        {
            base.Init();
            // When either field is null, Init keeps the current Text and connections untouched.
            if (ClassName == null || MethodName == null)
            {
                return;
            }

            Text = MethodName.Value;
            // Reset before the lookup so a failed lookup leaves null. Init(context) then reports
            // the class as missing.
            classType = null;
            if (string.IsNullOrEmpty(ClassName.Value))
            {
                return;
            }
            classType = SequenceReflection.Instance.GetType(ClassName.Value);
            if (classType == null)
            {
                return;
            }
            method = SequenceReflection.Instance.GetMethod(ClassName.Value, MethodName.Value);
            // The info, "in" and "out" connections are always kept. Parameter connections follow
            // in declaration order.
            List<Connection> connections = new List<Connection> { InfoConnection, inConnection, outConnection };

            //create connections for the method parameters so the user can supply input values and receive outputs.

            Dictionary<Connection, Connection> eventOutResults = new Dictionary<Connection,Connection>();

            if (method != null)
            {
                methodDefaultValues.Clear();

                var parameters = method.GetParameters();
                foreach (var parameter in parameters)
                {
                    //use the parameter name as the connection name, e.g. "self", so the user can see
                    //what parameters are expected by the method.
                    Connection conn = null;
                    // EventOut and EventOut<T> parameters become event outputs instead of value
                    // inputs. Run builds the EventOut object itself and passes it to the method.
                    if (parameter.ParameterType == typeof(EventOut) || (parameter.ParameterType.IsGenericType && parameter.ParameterType.GetGenericTypeDefinition() == typeof(EventOut<>)))
                    {
                        conn = new Connection(parameter.Name, this, ConnectionType.EventOutput, parameter.ParameterType);
                        connections.Add(conn);
                        Type[] genericArgs = parameter.ParameterType.GetGenericArguments();
                        if (genericArgs.Length == 1)
                        {
                            Type resultType = genericArgs[0];
                            Connection resultConn = new Connection(parameter.Name + "_" + resultType.Name, this, ConnectionType.Result, resultType);
                            eventOutResults.Add(conn, resultConn);
                            connections.Add(resultConn);
                        }
                        else if (genericArgs.Length > 1)
                        {
                            throw new SequenceException("EventOut<> cannot have more than 1 generic type");
                        }
                    }
                    else
                    {
                        conn = new Connection(parameter.Name, this, ConnectionType.Parameter, parameter.ParameterType);
                        connections.Add(conn);
                    }

                    // Only optional parameters record a default. Run falls back to it when the
                    // input value is null.
                    if (parameter.IsOptional)
                    {
                        methodDefaultValues.Add(conn, parameter.DefaultValue);
                    }
                }

                // Void methods get no "result" connection.
                if (method.ReturnType != typeof(void) && method.ReturnType != null)
                {
                    connections.Add(new Connection("result", this, ConnectionType.Result, method.ReturnType));
                }
            }
            RefreshConnections(connections);
            //fill the names of the events blocks for both their function connections and their parameters
            eventOutResultConn = new Dictionary<Connection, Connection>();
            //try to match the event out with it's respective parameter to be able to get the parameter value
            foreach (var pair in eventOutResults)
            {
                // Looked up by name after RefreshConnections, so the map holds the connections
                // actually present in Connections.
                var conn = Connections.FirstOrDefault(c => c.Name == pair.Key.Name);
                Connection resultConn = null;
                if(pair.Value != null)
                {
                    resultConn = Connections.FirstOrDefault(c => c.Name == pair.Value.Name);
                }
                eventOutResultConn.Add(conn, resultConn);
            }

            parameterConnections = Connections.Where(c => c.Type == ConnectionType.Parameter);
            // Worked example: for Foo(int a, string b, EventOut<int> done) this is 2 + 1 = 3. The
            // "done_Int32" result connection is not counted.
            methodArgumentCount = parameterConnections.Count() + Connections.Where(c => c.Type == ConnectionType.EventOutput).Count();
        }

        /// <summary>
        /// Prepares the block for running: resolves the instance of the class that holds the method.
        /// Throws SequenceException if the class, the method or the instance doesn't exist.
        /// </summary>
        public override void Init(IScriptContext context)
        {
            // Without a context or owner nothing is checked or resolved, and no exception is
            // thrown.
            if (context == null || context.GetScriptOwner() == null)
            {
                return;
            }
            // Init() returns silently on a missing class or method, so the errors are raised here
            // instead.
            if (classType == null)
            {
                throw new SequenceException(this, "Class " + ClassName + " doesn't exist");
            }
            if (method == null)
            {
                throw new SequenceException(this, "Method " + MethodName + " doesn't exist in " + classType.FullName);
            }
            // The lookup happens for static methods too. A null instance is accepted only when the
            // method is static.
            instance = context.GetScriptOwner().GetGameObjectComponent(InstanceName.Value, classType.FullName);
            if (instance == null && !method.IsStatic)
            {
                throw new SequenceException(this, "Instance " + InstanceName.Value + " doesn't exist in " + classType.FullName);
            }
        }

        /// <summary>
        /// Gets a parameter by case-sensitive name.
        /// </summary>
        /// <param name="name">The name (case-sensitive)</param>
        /// <returns>The connection with the parameter, or null if no such parameter exists.</returns>
        public Connection FindParameter(string name)
        {
            // Searches every connection, not only parameters. For example, "in" returns the input
            // connection.
            return Connections.FirstOrDefault(c => c.Name == name);
        }

        /// <summary>
        /// Adds a paramater. You must first set the ClassName and MethodName properties.
        /// After you add the parameter the Init() method will get called,
        /// so it might advisable to add the parameter immediately after calling the property (ClassName, etc) setter.
        /// </summary>
        /// <param name="name"></param>
        public Connection AddParameter(string name)
        {
            // The new connection has no data type (null).
            return AddConnection(name, ConnectionType.Parameter, null);
        }

        /// <summary>
        /// Gets or sets the class name, for example, "Scripts.MyMethodClass". The method must be inside the instance of this class.
        /// </summary>
        [BlockProperty]
        public ClassField ClassName
        {
            get { return className; }
            set
            {
                className = value;
                OnClassNameChanged();
            }
        }

        /// <summary>
        /// The method to call, for example "SetName".
        /// </summary>
        [BlockProperty]
        public MethodField MethodName
        {
            get { return methodName; }
            set
            {
                methodName = value;
                OnMethodNameChanged();
            }
        }

        /// <summary>
        /// The instance/variable that holds the instance of the class that holds the method.
        /// The instance will be taken from the current scene, from ScriptOwner.GetGameObjectComponent().
        /// </summary>
        [BlockProperty]
        public InstanceField InstanceName
        {
            get { return instanceName; }
            set
            {
                instanceName = value;
                OnInstanceNameChanged();
            }
        }

        /// <summary>
        /// Raises the ClassNameChanged event and sends an event notification to block subscribers.
        /// </summary>
        protected virtual void OnClassNameChanged()
        {
            if (ClassNameChanged != null)
            {
                ClassNameChanged(this, EventArgs.Empty);
            }
            OnChanged();
        }

        /// <summary>
        /// Raises the MethodNameChanged event and sends an event notification to block subscribers.
        /// </summary>
        protected virtual void OnMethodNameChanged()
        {
            if (MethodNameChanged != null)
            {
                MethodNameChanged(this, EventArgs.Empty);
            }
            OnChanged();
        }

        /// <summary>
        /// Raises the InstanceNameChanged event and sends an event notification to block subscribers.
        /// </summary>
        protected virtual void OnInstanceNameChanged()
        {
            if (InstanceNameChanged != null)
            {
                InstanceNameChanged(this, EventArgs.Empty);
            }
            OnChanged();
        }

        /// <summary>
        /// Listens to its own changed event and updates the currently assigned connections.
        /// </summary>
        void MethodBlock_Changed(object sender, EventArgs e)
        {
            // Unsubscribing keeps Changed raised during Init from re-entering this handler.
            Changed -= MethodBlock_Changed;
            Init();
            Changed += MethodBlock_Changed;
        }

        /// <summary>
        /// Runs the method event when "in" is triggered.
        /// </summary>
        public override RunResult Run(Connection input, IScriptContext context)
        {
            // Each slot is filled by matching a connection name to a parameter name. Slots left
            // unmatched stay null.
            object[] inValues = new object[methodArgumentCount];
            ParameterInfo[] methodParameters = method.GetParameters();

            foreach (var conn in parameterConnections)
            {
                // Every parameter connection must match a method parameter name. Otherwise
                // FindIndex gives -1 and the array access throws.
                int i = Array.FindIndex(methodParameters, p => p.Name == conn.Name);
                var inValue = conn.GetValue(context);
                // A null input takes the declared default. For example, an unset "int count = 5"
                // passes 5. A non-optional parameter with no match gets null.
                if (inValue == null)
                {
                    var defaultValue = methodDefaultValues.FirstOrDefault(c => c.Key.Name == conn.Name).Value;
                    inValues[i] = defaultValue;
                }
                else
                {
                    inValues[i] = inValue;
                }
            }

            foreach (var conn in Connections.Where(c => c.Type == ConnectionType.EventOutput))
            {
                int i = Array.FindIndex(methodParameters, p => p.Name == conn.Name);
                EventOut eventOut = null;
                // Activator selects the constructor by argument count. EventOut<T> needs the extra
                // result connection, while plain EventOut takes two arguments.
                if(!eventOutResultConn.ContainsKey(conn))
                {
                    eventOut = Activator.CreateInstance(conn.DataType, new object[] { this, conn }) as EventOut;
                }
                else
                {
                    eventOut = Activator.CreateInstance(conn.DataType, new object[] { this, conn, eventOutResultConn[conn] }) as EventOut;
                }
                // A new EventOut is built on every run, so subscriptions from earlier runs are not
                // carried over.
                inValues[i] = eventOut;
                // Unlinked event outputs get no subscriber, so triggering them does nothing.
                if(conn.Links.Any())
                {
                    eventOut.EventTriggered += context.scriptContext_EventTriggered;
                }
            }

            // For static methods the instance argument is ignored.
            var result = method.Invoke(instance, inValues);
            if (resultConnection != null)
            {
                resultConnection.SetValue(result, context);
            }
            return new RunResult(outConnection, true, false);
        }

        /// <summary>
        /// Matches the signature of EventOutFunction so an EventOut can hold it as its handler.
        /// </summary>
        public delegate void EventOutDelegate(EventTriggeredEventHandler EventTriggered, Connection eventOutConnection,  object resultObject = null, Connection resultConnection = null);

        /// <summary>
        /// Passed into the called method. Calling Trigger there fires the matching event output of
        /// this block.
        /// </summary>
        public class EventOut
        {
            protected EventOutDelegate handler;
            protected Connection eventOutConnection;

            public event EventTriggeredEventHandler EventTriggered;

            /// <summary>
            /// Creates an instance of EventOut as a delegate callback.
            /// </summary>
            /// <param name="methodBlock">The method that sends the event notification.</param>
            /// <param name="eventOutConnection">The event out connection.</param>
            public EventOut(MethodBlock methodBlock, Connection eventOutConnection)
            {
                // Binds to the block that created it, so triggers report that block as the sender.
                handler = methodBlock.EventOutFunction;
                this.eventOutConnection = eventOutConnection;
            }

            /// <summary>
            /// Send an event notification to its subscribers.
            /// </summary>
            /// <param name="parameter">The value of the parameter to be send.</param>
            /// <param name="resultConnection">The result connection that should be used to send the parameter value.</param>
            public void Trigger(object parameter, Connection resultConnection)
            {
                // EventTriggered is passed as its current delegate value, so only handlers
                // subscribed at the moment of triggering are invoked.
                handler(EventTriggered, eventOutConnection, parameter, resultConnection);
            }

            /// <summary>
            /// Sends an event notification with no parameter value.
            /// </summary>
            public virtual void Trigger()
            {
                handler(EventTriggered, eventOutConnection);
            }

            /// <summary>
            /// Gets a function pointer to the EventTriggered event.
            /// </summary>
            /// <returns></returns>
            public EventTriggeredEventHandler GetEvent()
            {
                return EventTriggered;
            }
        }

        /// <summary>
        /// Typed variant whose Trigger(T) delivers its value on the paired result connection.
        /// </summary>
        public class EventOut<T> : EventOut
        {
            Connection resultConnection;
            public EventOut(MethodBlock methodBlock, Connection eventOutConnection, Connection resultConnection)
                : base(methodBlock, eventOutConnection)
            {
                this.resultConnection = resultConnection;
            }

            public void Trigger(T parameter)
            {
                base.Trigger(parameter, resultConnection);
            }
        }
        /// <summary>
        /// Sends an event notification to EventTriggered subscribers.
        /// </summary>
        /// <param name="EventTriggered">Event handler for the event being triggered.</param>
        /// <param name="eventOutConnection">The event out connection that will be used to trigger the event.</param>
        /// <param name="resultObject">The result object to be send as a result to the event handler.</param>
        /// <param name="resultConnection">The result connection to be used to get the value from.</param>
        public void EventOutFunction(EventTriggeredEventHandler EventTriggered, Connection eventOutConnection, object resultObject = null, Connection resultConnection = null)
        {
            if(EventTriggered != null) //avoid any null refs
            {
                // The dictionary stays empty for a plain Trigger and holds one entry when a result
                // connection is given.
                Dictionary<Connection, object> resultDictionary = new Dictionary<Connection, object>();
                if(resultConnection != null)
                {
                    resultDictionary.Add(resultConnection, resultObject);
                }
                // The sender is the block, not the EventOut that was triggered.
                EventTriggered(this, new EventTriggeredEventArgs(eventOutConnection, null, resultDictionary));
            }
        }


    }
}
