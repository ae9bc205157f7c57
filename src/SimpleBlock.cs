/*
 * Turns plain classes that carry SequenceBlockAttribute but do not derive from Block into action
 * blocks. Before its first use, SimpleBlockDefinition scans every assembly from AssemblyManager
 * and keeps one definition per class, keyed by name. Each definition maps [BlockEntry] methods to
 * inputs, [BlockParameter] properties to parameters and [BlockResult] properties to results, and
 * the shared return type of the entry methods decides the outputs. A SimpleBlock fetches its
 * definition by name and builds its connections from it. Run pushes parameter values into the
 * target instance, invokes the entry point named by the incoming connection, pulls results back,
 * and follows the output that matches the return value.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Collections.Generic;

namespace Ixtarex.Sequences
{
    public class SimpleBlock : ActionBlock
    {
        public SimpleBlock(string name)
        {
            // Creates the target through its parameterless constructor only when some entry point,
            // parameter or result is non-static; otherwise instance stays null and static members
            // are invoked without a target. An unknown name makes GetDefinition throw
            // KeyNotFoundException.
            this.definition = SimpleBlockDefinition.GetDefinition(name);
            if (this.definition.NeedInstance)
            {
                this.instance = Activator.CreateInstance(this.definition.ClassType);
            }
            this.CreateConnections();
        }

        public SimpleBlock(string name, object instance)
        {
            this.definition = SimpleBlockDefinition.GetDefinition(name);
            // Uses the supplied object whether or not the definition needs one.
            this.instance = instance;
            this.CreateConnections();
        }

        private void CreateConnections()
        {
            // Adds one input per entry point, so the input's name later selects which method to
            // invoke.
            foreach (var entryPointName in this.definition.Entrypoints.Keys)
            {
                this.AddInput (entryPointName);
            }

            // A void entry point gets a single "out"; otherwise there is one output per name in
            // OutputNames, which are enum member names or the declared BlockOutputs strings.
            if (this.definition.ReturnType == typeof(void))
            {
                this.AddOutput("out");
            }
            else
            {
                foreach (var outputName in this.definition.OutputNames)
                {
                    this.AddOutput (outputName);
                }
            }

            foreach (var result in this.definition.Results.Keys)
            {
                this.AddResult(result);
            }

            foreach (var parameter in this.definition.Parameters)
            {
                // Indexing [0] holds because Parameters only lists properties carrying at least
                // one BlockParameterAttribute.
                BlockParameterAttribute[] parameterAttribs = (BlockParameterAttribute[])parameter.Value.GetCustomAttributes(typeof(BlockParameterAttribute), true);

                if (!parameterAttribs[0].AllowConnection && !parameterAttribs[0].AllowImmediate)
                {
                    throw new SequenceException (string.Format ("Parameter '{0}' in simple block '{1}' doesn't allow any access.", parameter.Key, this.definition.ClassType.Name));
                }

                Connection connection = null;
                // When both access modes are allowed, the connection is created first so that the
                // immediate property can be tied to it, and DefaultConnectionVisibility picks
                // which one is used at the start; an immediate-only parameter passes a null
                // connection.
                if (parameterAttribs[0].AllowConnection)
                {
                    connection = this.AddConnection (parameter.Key, ConnectionType.Parameter);
                }

                if (parameterAttribs[0].AllowImmediate)
                {
                    SequenceProperty property = this.AddProperty (parameter.Value.PropertyType, parameter.Key, connection);
                    property.UseConnection = parameterAttribs[0].DefaultConnectionVisibility;
                }
            }

            // Clears all three lookups so that only the one matching ReturnType is non-null
            // afterwards.
            this.voidConnection = null;
            this.stringConnections = null;
            this.enumConnections = null;

            if (this.definition.ReturnType == typeof(void))
            {
                // For void, this is the "out" output added above.
                this.voidConnection = this.Connections.FirstOrDefault (c => c.Type == ConnectionType.Output);
            }
            else if (this.definition.ReturnType == typeof(string))
            {
                this.stringConnections = new Dictionary<string, Connection> ();
                // Outputs are keyed by name, so a string entry point must return exactly one of
                // the declared names.
                foreach (var conn in this.Connections.Where(c => c.Type == ConnectionType.Output))
                {
                    this.stringConnections.Add (conn.Name, conn);
                }
            }
            else if (this.definition.ReturnType.IsEnum)
            {
                this.enumConnections = new Dictionary<int, Connection>();
                // Finds the member's position in GetNames and reads the value at the same position
                // in GetValues, since both list members in the same order. For enum R { Fail = 2,
                // Ok = 5 }, output "Ok" is at index 1 and is stored under key 5. Each output needs
                // a distinct underlying value, because Add throws on a repeated key.
                foreach (var conn in this.Connections.Where(c => c.Type == ConnectionType.Output))
                {
                    Array values = Enum.GetValues(this.definition.ReturnType);
                    string[] names = Enum.GetNames(this.definition.ReturnType);
                    int idx = 0;
                    foreach (string s in names)
                    {
                        if (s == conn.Name)
                            break;
                        idx++;
                    }
                    this.enumConnections.Add((int)values.GetValue(idx), conn);
                }
            }

        }

        public override RunResult Run(Connection input, IScriptContext context)
        {
            // Parameters are set before the call so the entry point sees the current inputs, and
            // results are read after it so that they carry what the call produced.
            this.SetParameters (context);
            RunResult result = this.InvokeEntrypoint (input.Name, context);
            this.SetResults (context);
            return result;
        }

        private void SetParameters (IScriptContext context)
        {
            foreach (var prop in this.Properties)
            {
                // Properties with no matching definition parameter are skipped.
                PropertyInfo parameter = this.definition.GetParameter (prop.Name);
                if (parameter != null)
                {
                    parameter.SetValue(this.instance, prop.Evaluate(context), null);
                }
            }
        }

        private void SetResults (IScriptContext context)
        {
            IEnumerable<Connection> resultOuts = this.Connections.Where (c => c.Type == ConnectionType.Result);
            foreach (var resultOut in resultOuts)
            {
                PropertyInfo result = this.definition.GetResult (resultOut.Name);
                if (result != null)
                {
                    // Reads the result property from the instance, or statically when instance is
                    // null, and publishes it on the result connection of the same name.
                    object value = result.GetValue(this.instance, null);
                    resultOut.SetValue (value, context);
                }
            }
        }

        private RunResult InvokeEntrypoint (string entryPointName, IScriptContext context)
        {
            MethodInfo entryPoint = this.definition.GetEntrypoint (entryPointName);
            if (entryPoint != null)
            {
                object ret = null;
                // The definition only accepts entry points with no parameters or a single
                // IScriptContext, so these two branches cover every valid method.
                if (entryPoint.GetParameters().Length == 1)
                {
                    ret = entryPoint.Invoke (this.instance, new object[] {context});
                }
                else if (entryPoint.GetParameters ().Length == 0)
                {
                    ret = entryPoint.Invoke (this.instance, null);
                }
                else
                    throw new SequenceException("Invalid entrypoint parameter count");
                    
                Connection connection = null;
                if (this.definition.ReturnType == typeof(void))
                {
                    connection = this.voidConnection;
                }
                else if (this.definition.ReturnType == typeof(string))
                {
                    // A returned string that is not a declared output makes the dictionary throw
                    // KeyNotFoundException, and a null return throws ArgumentNullException.
                    connection = this.stringConnections[(string)ret];
                }
                else if (this.definition.ReturnType.IsEnum)
                {
                    // Unboxes the returned enum to int to match the keys built in
                    // CreateConnections.
                    connection = this.enumConnections[(int)ret];
                }

                if (connection == null)
                {
                    throw new SequenceException ("Error while invoking block");
                }

                return new RunResult (connection, true, false);
            }
            // Reached when the input's name matches no entry point.
            throw new SequenceException ("Error while invoking block");

        }

        public Type ClassType
        {
            get { return this.definition.ClassType; }
        }

        private object instance;
        private SimpleBlockDefinition definition;
        private Connection voidConnection;
        private Dictionary<string, Connection> stringConnections;
        private Dictionary<int, Connection> enumConnections;
    }

    public class SimpleBlockDefinition
    {
        /// <summary>
        /// Runs once, before the first use of the type. If any definition throws here, the type's
        /// initialization fails, and every later use of SimpleBlockDefinition throws
        /// TypeInitializationException.
        /// </summary>
        static SimpleBlockDefinition()
        {
            SimpleBlockDefinition.definitions = new Dictionary<string, SimpleBlockDefinition>();

            foreach (Assembly assembly in AssemblyManager.GetAllAssemblies())
            {
                CreateAssemblyDefinitions(assembly);
            }
        }

        private static void CreateAssemblyDefinitions(Assembly assembly)
        {
            foreach (Type type in assembly.GetTypes())
            {
                bool hasBlockAttribute = type.GetCustomAttributes(typeof(SequenceBlockAttribute), true).Length > 0;

                // Classes that already derive from Block are regular blocks and are skipped; only
                // attributed plain classes are wrapped.
                if (typeof(Block).IsAssignableFrom(type)) continue;

                if (!hasBlockAttribute) continue;

                string name = type.Name;

                // Drops a trailing "Block", so DelayBlock becomes "Delay", unless the attribute
                // supplies a non-null Name, which wins.
                if (name.EndsWith("Block"))
                {
                    name = name.Substring(0, name.Length - 5);
                }


                if ( type.GetCustomAttributes(typeof(SequenceBlockAttribute), true).FirstOrDefault() is SequenceBlockAttribute blockAttribute && blockAttribute.Name != null )
                {
                    name = blockAttribute.Name;
                }


                SimpleBlockDefinition definition = new SimpleBlockDefinition (name, type);
                // Two classes that resolve to the same name make Add throw, which fails the whole
                // static scan.
                definitions.Add (name, definition);

            }
        }

        public SimpleBlockDefinition(string name, Type type)
        {

            this.Name = name;
            this.ClassType = type;
            this.Entrypoints = new Dictionary<string, MethodInfo>();
            this.Parameters = new Dictionary<string, PropertyInfo>();
            this.Results = new Dictionary<string, PropertyInfo>();
            this.NeedInstance = false;

            // Public methods include inherited ones, so a [BlockEntry] method on a base class also
            // counts.
            MethodInfo[] methods = type.GetMethods (BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public);
            PropertyInfo[] properties = type.GetProperties(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public);


            foreach (MethodInfo method in methods)
            {
                BlockEntryAttribute blockEntry = method.GetCustomAttributes (typeof(BlockEntryAttribute), true)
                    .OfType<BlockEntryAttribute>()
                    .FirstOrDefault();

                ParameterInfo[] parametersInfo = method.GetParameters ();
                bool hasValidParameters = parametersInfo.Length == 0 ||
                    (parametersInfo.Length == 1 && parametersInfo [0].ParameterType == typeof(IScriptContext));

                // Only methods marked [BlockEntry] are checked; other methods with any signature
                // are ignored.
                if (blockEntry != null)
                {
                    if (!hasValidParameters)
                    {
                        throw new SequenceException ("Invalid entrypoint parameters");
                    }
                    if (!method.IsStatic)
                    {
                        this.NeedInstance = true;
                    }
                    // Keyed by the attribute's Name, or by the method name when Name is null; a
                    // duplicate key throws.
                    this.Entrypoints.Add (blockEntry.Name ?? method.Name, method);
                }
            }

            if (!this.Entrypoints.Any())
            {
                throw new SequenceException(string.Format("No entry point found in class block '{0}'", type.Name));
            }

            // Every entry point must share the first one's return type, so an Enter returning void
            // next to a Check returning string is rejected.
            this.ReturnType = this.Entrypoints.Values.First().ReturnType;
            bool sameReturnType = this.Entrypoints.Values.All(m => m.ReturnType == ReturnType);
            if (!sameReturnType)
            {
                throw new SequenceException (string.Format ("All entry points must have same return type in class block '{0}'", type.Name));
            }

            bool validReturnType = ReturnType == typeof(void) || ReturnType == typeof(string) || ReturnType.IsEnum;

            if (!validReturnType)
            {
                throw new SequenceException (string.Format ("Invalid entry point return type '{0}' in class block '{1}'. ", ReturnType.Name, type.Name));
            }

            if (ReturnType.IsEnum) {
                // Enum return types use their member names as output names, in declaration-value
                // order.
                this.OutputNames = Enum.GetNames (ReturnType);
            }
            else if (ReturnType == typeof(string))
            {
              BlockOutputsAttribute[] outputs = (BlockOutputsAttribute[])type.GetCustomAttributes (typeof(BlockOutputsAttribute), true);
              if (outputs.Length == 0) {
                throw new SequenceException (string.Format ("Class '{0}' has string as entrypoint return type without declared [BlockOutputs].", type.Name));
              }

              // Names from every BlockOutputs attribute on the class are merged into one list.
              string[] outputNames = outputs.SelectMany(o=>o.OutputNames).ToArray();

              if (outputNames.Length == 0)
              {
                  throw new SequenceException(string.Format("Class '{0}' has BlockOutputs without block names", type.Name));
              }

              this.OutputNames = outputNames;
            }


            foreach (var property in properties)
            {
                BlockParameterAttribute parameterAttrib = property.GetCustomAttributes (typeof(BlockParameterAttribute), true)
                    .OfType<BlockParameterAttribute> ()
                    .FirstOrDefault ();

                BlockResultAttribute resultAttrib = property.GetCustomAttributes (typeof(BlockResultAttribute), true)
                    .OfType<BlockResultAttribute> ()
                    .FirstOrDefault ();

                if (parameterAttrib != null)
                {
                    // Treats the property as static if either of its accessors is static; a
                    // non-static parameter forces an instance to exist.
                    bool isStatic = (property.CanRead && property.GetGetMethod(true).IsStatic) ||
                        (property.CanWrite && property.GetSetMethod(true).IsStatic);
                    if (!isStatic)
                    {
                        this.NeedInstance = true;
                    }
                    this.Parameters.Add (parameterAttrib.Name ?? property.Name, property);
                }

                if (resultAttrib != null)
                {
                    bool isStatic = (property.CanRead && property.GetGetMethod(true).IsStatic) ||
                        (property.CanWrite && property.GetSetMethod(true).IsStatic);
                    if (!isStatic)
                    {
                        this.NeedInstance = true;
                    }
                    // A property may carry both attributes, so that it is registered as a
                    // parameter and as a result.
                    this.Results.Add (resultAttrib.Name ?? property.Name, property);
                }
            }


        }

        public static SimpleBlockDefinition GetDefinition(string name)
        {
            // Throws KeyNotFoundException for a name no scanned class produced.
            return SimpleBlockDefinition.definitions[name];
        }

        public bool NeedInstance { get; private set; }

        public Type ReturnType { get; private set; }

        public Type ClassType { get; private set; }

        public PropertyInfo GetParameter(string name)
        {
            if (!this.Parameters.ContainsKey (name))
            {
                return null;
            }

            return this.Parameters [name];
        }

        public PropertyInfo GetResult (string name)
        {
            if (!this.Results.ContainsKey (name))
            {
                return null;
            }

            return this.Results[name];
        }

        public MethodInfo GetEntrypoint (string name)
        {
            if (!this.Entrypoints.ContainsKey (name))
            {
                return null;
            }

            return this.Entrypoints[name];
        }

        public string Name { get; private set; }

        public Dictionary<string, MethodInfo> Entrypoints { get; private set; }

        public Dictionary<string, PropertyInfo> Parameters { get; private set; }

        public Dictionary<string, PropertyInfo> Results { get; private set; }

        public IEnumerable<string> OutputNames { get; private set; }

        /// <summary>
        /// Exposes the shared registry of all scanned definitions through any single definition.
        /// </summary>
        public IEnumerable<SimpleBlockDefinition> Definitions
        {
            get
            {
                return SimpleBlockDefinition.definitions.Values;
            }
        }

        private static Dictionary<string, SimpleBlockDefinition> definitions;
    }
}
