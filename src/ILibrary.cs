namespace Ixtarex.Sequences
{
    /// <summary>
    /// Scope in which a variable is looked up or stored.
    /// </summary>
    public enum VariableContext
    {
        Extern = 0,
        Global = 1,
        Sequence = 2,
        Fiber = 3
    }

    public interface IGame
    {
        /// <summary>
        /// Returns the names of the instances of the given type.
        /// </summary>
        System.Collections.Generic.IEnumerable<string> GetInstancesList(string type);
    }

    public interface IScriptComponent
    {
        /// <summary>
        /// State machine of the owning component, used for named state changes.
        /// </summary>
        IStateMachine GetStateMachine();
        
        object GetGameObject();

        /// <summary>
        /// Looks up another game object by its name.
        /// </summary>
        object GetOtherGameObject(string objectName);

        string GetGameObjectName();

        object[] GetGameObjectComponents();

        /// <summary>
        /// Component of this component's own game object, looked up by type name.
        /// </summary>
        object GetGameObjectComponent(string type);

        /// <summary>
        /// Same lookup, but on the game object named first, then the type.
        /// </summary>
        object GetGameObjectComponent(string gameObjectName, string type);
    }

    /// <summary>
    /// Interface for reading and writing script variables, plus per-run data such as DeltaTime and
    /// the owner.
    /// </summary>
    public interface IScriptContext
    {
        /// <summary>
        /// Get a variable from its name.
        /// </summary>
        /// <param name="name">The variable's name.</param>
        /// <param name="context">The context where the variable is located.</param>
        /// <returns>The value.</returns>
        object GetVariable(string name, VariableContext context = VariableContext.Sequence);

        /// <summary>
        ///  Set a variable value, depend on the variable's name.
        /// </summary>
        /// <param name="name">The variable name.</param>
        /// <param name="value">Value</param>
        /// <param name="context">The context where the variable is located.</param>
        void SetVariable(string name, object value, VariableContext context = VariableContext.Sequence);

        IScriptComponent GetScriptOwner();

        float DeltaTime { get; }

        System.Collections.Generic.IEnumerable<SubStateMachineBlock> SubStateMachineBlocksStack { get; }

        string ToString();

        void scriptContext_EventTriggered(object sender, EventTriggeredEventArgs e);
    }

    public interface ISequenceFileManager
    {
        System.IO.Stream GetFileStreamRead(string path);
    }
}
