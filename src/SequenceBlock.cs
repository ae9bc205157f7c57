/*
 * Defines the block hierarchy used by sequences: Block owns an ordered connection list, a property
 * list and a Changed event. ScriptBlock adds a context-aware Init, ActionBlock a Run step,
 * ValueBlock get/set plus parsing of text literals, and InfoBlock display only. Derived
 * constructors add connections through the protected helpers, each of which raises Changed, while
 * reflection discovers BlockProperty-marked properties once per type and wraps them per instance.
 * RunResult tells the caller which connection to follow next and whether the step is completed or
 * terminated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Ixtarex.Util;

namespace Ixtarex.Sequences
{
	/// <summary>
	/// Sequence block, containing input / output connections and properties.
	/// </summary>
    public abstract class Block
    {
        /// <summary>
        /// Keyed by the runtime type of the block, so each concrete subclass is scanned once by the
        /// first instance constructed and later instances reuse the list.
        /// </summary>
        private static Dictionary<Type, List<PropertyInfo>> staticPropertiesCache = new Dictionary<Type, List<PropertyInfo>>();

        private List<Connection> connections;
        private List<SequenceProperty> properties;

        public Block()
        {
            connections = new List<Connection>();
            properties = new List<SequenceProperty>();
            // Runs in the base constructor, before any derived constructor body, so derived blocks
            // have their property wrappers before they add their own connections.
            CreateStaticProperties();
            DisableOnChangeEvent = false;
            // The info connection is added first and is kept only as long as a derived block
            // includes it when calling RefreshConnections.
            InfoConnection = new Connection("_info", this, ConnectionType.Info);
            connections.Add(InfoConnection);
        }

        private void CreateStaticProperties()
        {
            List<PropertyInfo> propertyList;
            if (!staticPropertiesCache.TryGetValue(GetType(), out propertyList))
            {
                propertyList = new List<PropertyInfo>();
                staticPropertiesCache.Add(GetType(), propertyList);
                foreach (PropertyInfo info in GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
                {
                    BlockPropertyAttribute[] attributes = (BlockPropertyAttribute[])info.GetCustomAttributes(typeof(BlockPropertyAttribute), true);
                    if (attributes.Length > 0)
                    {
                        propertyList.Add(info);
                    }
                }
            }

            foreach (PropertyInfo p in propertyList)
            {
                SequenceProperty sp = new SequenceProperty(p, this);
                properties.Add(sp);
            }
        }

        /// <summary>
        /// Init method.
        /// </summary>
        public virtual void Init()
        {        
        }

        /// <summary>
        /// Adds a new connection to the list
        /// </summary>
        protected Connection AddConnection(string name, ConnectionType type, System.Type dataType = null)
        {
            Connection connection = new Connection(name, this, type, dataType);
            connections.Add(connection);
            // Every helper below funnels through here, so adding a connection during construction
            // raises Changed before derived constructors subscribe their handlers.
            OnChanged();
            return connection;
        }

        protected void RemoveConnection(Connection connection)
        {
            connections.Remove(connection);
        }

        /// <summary>
        /// Adds a new input connection to the list
        /// </summary>
        protected Connection AddInput(string name)
        {
            return AddConnection(name, ConnectionType.Input);
        }

        /// <summary>
        /// Adds a new output connection to the list
        /// </summary>
        protected Connection AddOutput(string name)
        {
            return AddConnection(name, ConnectionType.Output);
        }

        protected Connection AddEventOutput(string name)
        {
            return AddConnection(name, ConnectionType.EventOutput);
        }


        /// <summary>
        /// Adds a parameter connection to the list.
        /// </summary>
        protected Connection AddParameter(string name, Type type)
        {
            return AddConnection(name, ConnectionType.Parameter, type);
        }

        protected Connection AddResult(string name, Type type = null)
        {
            return AddConnection(name, ConnectionType.Result, type);
        }

        protected SequenceProperty<T> AddProperty<T>(string name, Connection parameterConnection)
        {
            SequenceProperty<T> property = new SequenceProperty<T>(name, parameterConnection);
            properties.Add(property);
            OnChanged();
            return property;
        }

        protected SequenceProperty<T> AddProperty<T>(string name, bool createConnection = true)
        {
            // With createConnection true, a parameter connection with the same name and type is
            // added first, so this call raises Changed twice.
            Connection connection = createConnection ? AddParameter(name, typeof(T)) : null;
            SequenceProperty<T> property = new SequenceProperty<T>(name, connection);
            properties.Add(property);
            OnChanged();
            return property;
        }

        protected SequenceProperty AddProperty(Type type, string name, Connection parameterConnection)
        {
            SequenceProperty property = new SequenceProperty(type, name, parameterConnection);
            properties.Add(property);
            OnChanged();
            return property;
        }

        protected SequenceProperty AddProperty(Type type, string name, bool createConnection = true)
        {
            Connection connection = createConnection ? AddParameter(name, type) : null;
            SequenceProperty property = new SequenceProperty(type, name, connection);
            properties.Add(property);
            OnChanged();
            return property;
        }

        public Connection GetConnection(string name)
        {
            // Returns the first connection with that exact, case-sensitive name, or null if none
            // matches.
            return connections.FirstOrDefault(c => string.Compare(c.Name, name) == 0);
        }

        /// <summary>
        /// Each new connection whose name matches an existing one is swapped for the existing
        /// instance, so callers keep stable objects across rebuilds; existing connections absent
        /// from the list are dropped. For example, rebuilding with _info, in, 0 and default after 0
        /// and 1 existed keeps the old 0 and discards 1.
        /// </summary>
        protected void RefreshConnections(List<Connection> connectionsList)
        {
            for (int i = 0; i < connectionsList.Count; i++)
            {
                Connection foundConnection = connections.FirstOrDefault(c => c.Name == connectionsList[i].Name);
                if (foundConnection != null)
                {
                    connectionsList[i] = foundConnection;
                }
            }
            // The caller's list becomes the block's own list, so later changes the caller makes to
            // it also change the block's connections.
            connections = connectionsList;

            OnChanged();
        }

        /// <summary>
        /// Returns all parameter connections
        /// </summary>
        public IEnumerable<Connection> GetParameterConnections()
        {
            // The Where is deferred over the list current at call time, so a later
            // RefreshConnections is not reflected in an already obtained sequence.
            return Connections.Where(c => c.Type == ConnectionType.Parameter);
        }

        /// <summary>
        /// Text displayed in the node
        /// </summary>
        public virtual string Text { get; set; }

        /// <summary>
        /// List of connections
        /// </summary>
        public IEnumerable<Connection> Connections
        {
            get { return connections; }
        }

        /// <summary>
        /// List of properties
        /// </summary>
        public IEnumerable<SequenceProperty> Properties
        {
            get { return properties; }
        }

        public SerialHints SerialHints { get; set; }

        /// <summary>
        /// Called when the block changed.
        /// </summary>
        protected virtual void OnChanged()
        {
            // Setting DisableOnChangeEvent suppresses every Changed notification, including those
            // from the Add helpers and RefreshConnections.
            if (!DisableOnChangeEvent && Changed != null) Changed(this, EventArgs.Empty);
        }

        private void styles_Changed(object sender, EventArgs e)
        {
            OnChanged();
        }

        /// <summary>
        /// Event for changes of the block.
        /// </summary>
        public event EventHandler Changed;

        public bool DisableOnChangeEvent;

        /// <summary>
        /// Info connection of the block
        /// </summary>
        public Connection InfoConnection
        {
            get;
            private set;
        }
    }

    /// <summary>
	/// Base class for all scriptable sequence blocks, containing input / output connections and properties.
	/// </summary>
    public abstract class ScriptBlock : Block
    {
        public virtual void Init(IScriptContext context)
        {
        }
    }

	/// <summary>
	/// Action block, base class for any script block that processes actions.
	/// </summary>
    public abstract class ActionBlock : ScriptBlock
    {
        public virtual RunResult Run(Connection input, IScriptContext context)
        {
            // Default action ends execution: terminated, completed and with no next connection.
            return RunResult.Terminate;
        }
    }

	/// <summary>
	/// Value block, base class for any script block that reads or writes values.
	/// </summary>
    public abstract class ValueBlock : ScriptBlock
    {
        public virtual void Set(IScriptContext context, object value)
        {
        }

        public virtual object Get(IScriptContext context)
        {
            return null;
        }

        public virtual bool CanWrite
        {
            get { return false; }
            set { }
        }

        public virtual System.Type DataType
        {
            get
            {
                return typeof(object);
            }
        }

        private string trimValue(string value)
        {
            string str = value.Trim();
            str = str.Replace("\\\"", "\"");
            return str;
        }

        /// <summary>
        /// Splits on commas outside double quotes and converts each piece; for example 1, "a,b",
        /// true gives a List of int 1, string a,b and bool true, while input without a top-level
        /// comma returns its single converted value instead of a list.
        /// </summary>
        protected object processValue(string value)
        {
            List<object> values = new List<object>();

            int lastIndex = 0;
            bool stringOpen = false;
            for (int i = 0; i < value.Length; i++)
            {
                if (value[i] == ',' && !stringOpen)
                {
                    values.Add(convertValue(trimValue(value.Substring(lastIndex, i - lastIndex))));
                    lastIndex = i + 1;
                }
                else if (value[i] == '\"')
                {
                    // If char '"' is preceded by '\', ignore it
                    if (i == 0 || ((i-1) >= 0 && value[i-1] != '\\'))
                    {
                        stringOpen = !stringOpen;
                    }
                }
            }

            // The text after the last separating comma, or the whole input when none was found,
            // forms the final value.
            values.Add(convertValue(trimValue(value.Substring(lastIndex))));

            if (values.Count == 1)
            {
                return values.First();
            }
            else
            {
                return values;
            }
        }

        private object convertValue(string value)
        {
            if (!string.IsNullOrEmpty(value))
            {
                bool isString = false;
                // A value wrapped in quotes is remembered as a string, and the checks below still
                // run only to return it with quotes stripped, so "42" stays the string 42 while 42
                // becomes int 42.
                if (value[0] == '\"' && value[value.Length - 1] == '\"')
                {
                    isString = true;
                    value = value.Trim('\"');
                }

                int intValue;
                // Integers are tried before floating point, so 7 is an int; 3000000000 overflows
                // int and falls through to become a float.
                if (int.TryParse(value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out intValue))
                {
                    if (isString)
                    {
                        return value;
                    }

                    return intValue;
                }

                double decimalValue;
                if (double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out decimalValue))
                {
                    if (isString)
                    {
                        return value;
                    }

                    // Doubles are narrowed to float, so 1.5 and 1e3 return 1.5f and 1000f, with
                    // possible precision loss for long fractions.
                    return (float)decimalValue;
                }

                // Only these two spellings count as booleans; TRUE is returned unchanged as a
                // string.
                if (value == "True" || value == "true")
                {
                    if (isString)
                    {
                        return value;
                    }

                    return true;
                }
                if (value == "False" || value == "false")
                {
                    if (isString)
                    {
                        return value;
                    }

                    return false;
                }
            }

            // Text that matched nothing, including quoted words, comes back as a string; null or
            // empty input is returned as given.
            return value;
        }
    }

    /// <summary>
	/// InfoBlock, base class for any script block that displays comments or text in the node.
	/// </summary>
    public abstract class InfoBlock : Block
    {
    }

    /// <summary>
    /// Outcome of a Run step: the connection to continue from, and whether the step completed or
    /// terminated.
    /// </summary>
    public struct RunResult
    {
        public bool Completed;
        public Connection NextConnection;
        public bool Terminated;

        public RunResult(Connection nextConnection, bool completed = true, bool terminated = false)
        {
            NextConnection = nextConnection;
            Completed = completed;
            Terminated = terminated;
        }

        /// <summary>
        /// Terminate and Pending both carry no next connection and differ in Completed and
        /// Terminated; Pending marks a step that has not completed.
        /// </summary>
        public static RunResult Terminate = new RunResult() { Completed = true, Terminated = true, NextConnection = null };
        public static RunResult Pending = new RunResult() { Completed = false, Terminated = false, NextConnection = null };
    }

    public class SerialHints
    {
        public SerialHints(string id)
        {
            Id = id;
            Volatile = false;
        }

        public string Id { get; set; }
        public bool Volatile { get; private set; }
    }

}
