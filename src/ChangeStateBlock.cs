/*
 * Action block that switches the script owner's state machine to a named state and then continues
 * through its single output.
 */
using System.Linq;
using Ixtarex.Sequences;

namespace Ixtarex.Sequences
{
    [SequenceBlock("Change state", "Action")]
    public class ChangeStateBlock : ActionBlock
    {
        public ChangeStateBlock()
        {
            StateConnection = AddParameter("state", typeof(string));
            InConnection = AddInput("in");
            OutConnection = AddOutput("out");
        }

        public override void Init()
        {
            base.Init();
        }

        public override RunResult Run(Connection input, IScriptContext context)
        {
            // Without an owner or state machine the change is silently skipped, yet execution
            // still moves on through the out connection.
            if (context.GetScriptOwner() != null && context.GetScriptOwner().GetStateMachine() != null)
            {
                // A linked state parameter takes precedence over the State property, which is only
                // used when nothing is connected.
                string state = (StateConnection.Links.Count() > 0) ? (string)StateConnection.GetValue(context) : State;
                context.GetScriptOwner().GetStateMachine().ChangeState(state);
            }
            return new RunResult(OutConnection);
        }

        public Connection StateConnection { get; private set; }
        public Connection InConnection { get; private set; }
        public Connection OutConnection { get; private set; }

        [BlockProperty]
        public string State { get; set; }
    }
}
