/*
 * Models one node of a state machine sequence, with a single "in" and a single "out", whose
 * displayed Text is its State name; Entry and Exit nodes are recognised only by that name.
 * Changing State raises StateNameChanged with the old and new names and then OnChanged.
 * SubStateMachineBlock adds the name of another machine, raising its own event only on a real
 * change, and holds a Sequence assigned through SetSubSequence.
 */
namespace Ixtarex.Sequences
{
    // Block used to edit Finite State Machine (FSM).
    // The state machine contains the states :
    // - Entry : Entry point of the state machine, a state named "Entry".
    // - Exit : Exit point of the state machine, a state named "Exit".
    // - State : Generic state of state machine
    // - Sub state machine : State that references another state machine.

    [SequenceBlock("State", "State machine")]
    public class StateBlock : Block
    {
        public StateBlock()
        {
            this.InConnection = this.AddInput("in");
            this.OutConnection = this.AddOutput("out");
            // Starts empty so that Text, which returns State, is not null for a new block.
            this.state = "";
        }

        protected virtual void OnStateNameChanged(string oldValue, string newValue)
        {
            if (this.StateNameChanged != null)
            {
                this.StateNameChanged(this, new PropertyChangedEventArgs(oldValue, newValue));
            }
            this.OnChanged();
        }

        /// <summary>
        /// The displayed text is the state name itself, which is what IsEntry and IsExit test.
        /// </summary>
        public override string Text
        {
            get
            {
                return this.State;
            }
        }

        [BlockProperty()]
        public string State
        {
            get
            {
                return this.state;
            }
            set
            {
                // Raises StateNameChanged even when the old and new names are equal, whereas
                // SubStateMachine below skips unchanged values.
                string oldValue = this.state;
                this.state = value;
                this.OnStateNameChanged(oldValue, value);
            }
        }

        public Connection InConnection { get; private set; }

        public Connection OutConnection { get; private set; }

        public event PropertyChangedEventHandler StateNameChanged;

        private string state;

        public bool IsEntryOrExit
        {
            get
            {
                return IsEntry || IsExit;
            }
        }

        public bool IsEntry
        {
            get
            {
                // An exact, case-sensitive match, so a state named "entry" is an ordinary state.
                return Text == "Entry";
            }
        }

        public bool IsExit
        {
            get
            {
                return Text == "Exit";
            }
        }

    }

    [SequenceBlock("Sub state", "State machine")]
    public class SubStateMachineBlock : StateBlock
    {
        public SubStateMachineBlock()
        {
        }

        protected virtual void OnSubStateMachineNameChanged(string oldValue, string newValue)
        {
            if (this.SubStateMachineNameChanged != null)
            {
                this.SubStateMachineNameChanged(this, new PropertyChangedEventArgs(oldValue, newValue));
            }
            this.OnChanged();
        }

        [BlockProperty()]
        public string SubStateMachine
        {
            get
            {
                return this.subStateMachine;
            }
            set
            {
                // Assigning the current name is ignored, so neither the event nor OnChanged fires.
                if (value != this.subStateMachine)
                {
                    string oldValue = this.subStateMachine;
                    this.subStateMachine = value;
                    this.OnSubStateMachineNameChanged(oldValue, value);
                }
            }
        }

        /// <summary>
        /// The only way to set SubSequence; this method does not tie it to the SubStateMachine
        /// name.
        /// </summary>
        public void SetSubSequence(Sequence sequence)
        {
            this.SubSequence = sequence;
        }

        public Sequence SubSequence { get; private set; }

        public event PropertyChangedEventHandler SubStateMachineNameChanged;

        private string subStateMachine;

    }
}
