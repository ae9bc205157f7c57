using System;
using System.Linq;

namespace Ixtarex.Sequences
{
    /// <summary>
    /// Represents a block that holds a sequence varaible.
    /// </summary>
    [SequenceBlock("Variable", "Value")]
    public class VariableBlock : ValueBlock
    {
        Connection setConnection;
        string variableName;
        string initialValueStr;
        object initialValue;
        VariableContext context;

        /// <summary>
        /// Represents a get connection, so the variable can be read from another block.
        /// </summary>
        public Connection GetConnection { get; private set; }

        /// <summary>
        /// Gets or sets the case-sensitive name of the variable.
        /// </summary>
        [BlockProperty]
        public string VariableName
        {
            get
            {
                return variableName;
            }
            set
            {
                variableName = value;
                // Get and Set pass this name on every call, so a rename applies to the next read
                // or write.
                OnChanged();
            }
        }

        /// <summary>
        /// Gets or sets the initial value of the variable.
        /// </summary>
        [BlockProperty]
        public string InitialValue
        {
            get
            {
                return initialValueStr;
            }
            set
            {
                initialValueStr = value;
                // The string is converted once, here, so Get reuses the stored result instead of
                // converting on every read.
                initialValue = processValue(value);
                OnChanged();
            }
        }

        /// <summary>
        /// Variables can be global, or local to the script context. Whenever we call Init from IScriptContext, variables will get overrided with the ones assigned in that specific
        /// script context. They can also be for a local sequence, which means that the variable will be different for each sequence (doesn't matter if it's Global or Local).
        /// <br>Example:</br>
        /// <br>Suppose you have multiple objects of the same class (let's say coin.cs), but another class called player.cs has the static coin count, not the coin.cs that holds the current coins. They all have the same script (the same sequence), so you can use either a Global
        /// or Local variable to override the counter. You'd need one C# script only and attach it to all the objects with coin.cs, and another C# script attached to all the players, so they share the counter.</br>
        /// <br>Local is persistent between different scripts running at the same time, so if you have the same script running for 2 different objects at the same time, you can use local to override a value, as opposed
        /// to Sequence where each script is independent. This can also be useful if you want to keep a value between different sequences. Exp: Timer GunOverheat {Context is Global} is used in 3 different gun scripts. If you use a local (sequence)
        /// variable local to gun1 sequence script running two instances of that same script, these have different variables, Timer GunOverheat{Context is Local} will have different values from the 2 running instances of gun1, but Timer GunOverheat {Context is Global}
        /// will share the values. Local variables can used for such changes without affecting the rest. Also, for manipulating the value of a variable from a different compiled sequence, you can modify the value from the context if you know the name (and context).
        /// </br>
        /// </summary>
        [BlockProperty]
        public VariableContext Context
        {
            get
            {
                return context;
            }
            set
            {
                context = value;
                // Like the name, the context is passed on each Get and Set, so a change applies to
                // the next call.
                OnChanged();
            }
        }

        /// <summary>
        /// Block gets loaded into editor after starting it.
        /// </summary>
        public VariableBlock()
        {
            GetConnection = AddParameter("get", typeof(object));
            setConnection = AddResult("set", null);
            initialValueStr = "";
            // With no initial value assigned, reading a variable that has not been set returns
            // null.
            initialValue = null;
            // Every new block starts as "var" in Sequence context, so two unrenamed blocks pass
            // the same name and context.
            variableName = "var";
            context = VariableContext.Sequence;
            Changed += VariableBlock_Changed;
        }

        /// <summary>
        /// Listens to its own changed event and updates the currently assigned connections.
        /// </summary>
        void VariableBlock_Changed(object sender, EventArgs e)
        {
            // The handler is detached during Init so a Changed event raised inside it cannot
            // recurse into this handler.
            Changed -= VariableBlock_Changed;
            Init();
            Changed += VariableBlock_Changed;
        }

        /// <summary>
        /// Updates the block name with the variable name.
        /// </summary>
        public override void Init()
        {
            base.Init();
            Text = VariableName;
        }

        /// <summary>
        /// Sets a value to the variable of this block.
        /// </summary>
        /// <param name="scriptContext">The scriptcontext object that holds the array with the variable values.</param>
        /// <param name="value"></param>
        public override void Set(IScriptContext scriptContext, object value)
        {
            // Only the script context is written. InitialValue is never stored and acts solely as
            // the fallback in Get.
            scriptContext.SetVariable(VariableName, value, context);
        }

        /// <summary>
        /// Reads a value from the variable of this block.
        /// </summary>
        /// <param name="scriptContext">The scriptcontext object that holds the array with the variable values.</param>
        /// <returns>The value.</returns>
        public override object Get(IScriptContext scriptContext)
        {
            object value = scriptContext.GetVariable(VariableName, context);
            // A stored null is treated like a missing value. A variable deliberately set to null
            // therefore reads back as the initial value, and the two cases cannot be told apart.
            if(value == null)
            {
                value = initialValue;
            }
            return value;
        }

        /// <summary>
        /// Variable blocks can be assigned a value, so this returns true.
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
