// Plain stand-in for the Ixtarex engine's SequenceComponent and game objects: not the engine.
// It holds only what Ixtarex.Sequences calls, so that a loaded sequence runs on a game object
// in the example and the tests: variables, the frame's DeltaTime, the state machine, the
// events that the state-machine loader binds to, and the running of the action blocks.
using System;
using System.Collections.Generic;
using System.Linq;
using Ixtarex.Sequences;

namespace Ixtarex.Engine
{
    /// <summary>
    /// A named game object holding its components.
    /// </summary>
    public class GameObject
    {
        public GameObject(string name, params object[] components)
        {
            Name = name;
            Components = new List<object>(components);
        }

        public string Name { get; private set; }
        public List<object> Components { get; private set; }
    }

    /// <summary>
    /// Runs a sequence on its game object.
    /// </summary>
    public class SequenceComponent : IScriptContext, IScriptComponent
    {
        private static Dictionary<string, object> globalVariables = new Dictionary<string, object>();

        private Dictionary<VariableContext, Dictionary<string, object>> variables;
        private List<GameObject> gameObjects;
        private List<KeyValuePair<ActionBlock, Connection>> pendingBlocks;

        public SequenceComponent(GameObject gameObject, params GameObject[] otherGameObjects)
        {
            gameObject.Components.Add(this);
            GameObject = gameObject;
            gameObjects = new List<GameObject> { gameObject };
            gameObjects.AddRange(otherGameObjects);
            variables = new Dictionary<VariableContext, Dictionary<string, object>>();
            pendingBlocks = new List<KeyValuePair<ActionBlock, Connection>>();
            StateMachine = new StateMachine(this);
            StateMachine.PostEnterState += StateMachine_PostEnterState;
        }

        public event EventHandler SequenceStart;
        public event StateChangedDelegate PostEnterState;
        public event EventHandler UpdateState;

        public GameObject GameObject { get; private set; }
        public StateMachine StateMachine { get; private set; }
        public float DeltaTime { get; private set; }

        public string State
        {
            get { return StateMachine.State; }
        }

        /// <summary>
        /// Binds the event blocks of the sequence, then raises SequenceStart.
        /// </summary>
        public void Start(Sequence sequence)
        {
            foreach (EventBlock eventBlock in sequence.EntryPoints.OfType<EventBlock>())
            {
                eventBlock.Init(this);
                eventBlock.Bind(this);
                eventBlock.EventTriggered += EventBlock_EventTriggered;
            }
            if (SequenceStart != null) SequenceStart(this, EventArgs.Empty);
        }

        /// <summary>
        /// One frame: runs the pending blocks again, then raises UpdateState.
        /// </summary>
        public void Update(float deltaTime)
        {
            DeltaTime = deltaTime;
            List<KeyValuePair<ActionBlock, Connection>> pending = pendingBlocks;
            pendingBlocks = new List<KeyValuePair<ActionBlock, Connection>>();
            foreach (KeyValuePair<ActionBlock, Connection> block in pending)
            {
                RunBlock(block.Key, block.Value);
            }
            if (UpdateState != null) UpdateState(this, EventArgs.Empty);
        }

        private void StateMachine_PostEnterState(object sender, StateChangedEventArgs e)
        {
            if (PostEnterState != null) PostEnterState(this, e);
        }

        private void EventBlock_EventTriggered(object sender, EventTriggeredEventArgs e)
        {
            EventBlock eventBlock = (EventBlock)sender;
            if (eventBlock.StatesList.Count == 0 || eventBlock.StatesList.Contains(State))
            {
                scriptContext_EventTriggered(sender, e);
            }
        }

        public void scriptContext_EventTriggered(object sender, EventTriggeredEventArgs e)
        {
            foreach (KeyValuePair<Connection, object> result in e.Results)
            {
                result.Key.SetValue(result.Value, this);
            }
            RunFrom(e.OutConnection);
        }

        private void RunFrom(Connection output)
        {
            foreach (Link link in output.Links.Where(l => l.Source == output).ToList())
            {
                ActionBlock block = link.Target.Block as ActionBlock;
                if (block != null)
                {
                    RunBlock(block, link.Target);
                }
            }
        }

        private void RunBlock(ActionBlock block, Connection input)
        {
            RunResult result = block.Run(input, this);
            if (!result.Completed)
            {
                pendingBlocks.Add(new KeyValuePair<ActionBlock, Connection>(block, input));
            }
            else if (!result.Terminated && result.NextConnection != null)
            {
                RunFrom(result.NextConnection);
            }
        }

        #region IScriptContext

        public object GetVariable(string name, VariableContext context = VariableContext.Sequence)
        {
            object value;
            GetVariables(context).TryGetValue(name, out value);
            return value;
        }

        public void SetVariable(string name, object value, VariableContext context = VariableContext.Sequence)
        {
            GetVariables(context)[name] = value;
        }

        private Dictionary<string, object> GetVariables(VariableContext context)
        {
            if (context == VariableContext.Global)
            {
                return globalVariables;
            }
            if (!variables.ContainsKey(context))
            {
                variables.Add(context, new Dictionary<string, object>());
            }
            return variables[context];
        }

        public IScriptComponent GetScriptOwner()
        {
            return this;
        }

        public IEnumerable<SubStateMachineBlock> SubStateMachineBlocksStack
        {
            get { return Enumerable.Empty<SubStateMachineBlock>(); }
        }

        #endregion

        #region IScriptComponent

        public IStateMachine GetStateMachine()
        {
            return StateMachine;
        }

        public object GetGameObject()
        {
            return GameObject;
        }

        public object GetOtherGameObject(string objectName)
        {
            if (string.IsNullOrEmpty(objectName))
            {
                return GameObject;
            }
            return gameObjects.FirstOrDefault(g => g.Name == objectName);
        }

        public string GetGameObjectName()
        {
            return GameObject.Name;
        }

        public object[] GetGameObjectComponents()
        {
            return GameObject.Components.ToArray();
        }

        public object GetGameObjectComponent(string type)
        {
            return GetGameObjectComponent("", type);
        }

        public object GetGameObjectComponent(string gameObjectName, string type)
        {
            GameObject gameObject = (GameObject)GetOtherGameObject(gameObjectName);
            if (gameObject == null)
            {
                return null;
            }
            return gameObject.Components.FirstOrDefault(c => c.GetType().FullName == type);
        }

        #endregion
    }
}
