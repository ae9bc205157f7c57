/*
 * Implements a string-named state machine whose transition events go to subscribers with Owner as
 * sender. ChangeState raises ChangingState, ExitState and EnterState inside a guard that rejects
 * nested transitions, then raises SequenceStart and PostEnterState after the guard is released.
 */
using System;

namespace Ixtarex.Sequences
{
    public class StateChangedEventArgs : EventArgs
    {
        public StateChangedEventArgs(string previousState, string newState)
        {
            this.PreviousState = previousState;
            this.NewState = newState;
        }

        public string PreviousState
        {
            get;
            private set;
        }

        public string NewState
        {
            get;
            private set;
        }
    }

    public delegate void StateChangedDelegate(object sender, StateChangedEventArgs e);

    public class SubStateMachineEventArgs : EventArgs
    {
        public SubStateMachineEventArgs(string state)
        {
            this.State = state;
        }

        public string State
        {
            get;
            private set;
        }
    }
	
    public class StateMachine : IStateMachine
    {
        public static string
            ENTER_STATE_TXT = "EnterState",
            EXIT_STATE_TXT = "ExitState",
            UPDATE_STATE_TXT = "UpdateState";

        /// <summary>
        /// Starts empty, so the first transition to a named state raises no ExitState.
        /// </summary>
        string state = "";
		/// <summary>
		/// True only while the ChangingState, ExitState and EnterState handlers run; used to reject
		/// a nested ChangeState.
		/// </summary>
		bool isChangingState;
		
		#region Events

        public event StateChangedDelegate EnterState;
        public event StateChangedDelegate PostEnterState; 
        public event StateChangedDelegate ExitState;
		public event StateChangedDelegate ChangingState;

        #endregion

        public StateMachine(object owner = null)
		{
            // Without an owner the machine reports itself as the sender of its events.
            Owner = owner == null ? this : owner;
            isChangingState = false;
		}
		
		protected virtual void OnEnterState(string previousState, string newState)
		{
            if (EnterState != null)
            {
                EnterState.Invoke(Owner, new StateChangedEventArgs(previousState, newState));
            }
		}
		
		protected virtual void OnChangingState(string previousState, string newState)
		{
            if (ChangingState != null)
            {
                ChangingState.Invoke(Owner, new StateChangedEventArgs(previousState, newState));
            }
		}
		
		protected virtual void OnExitState(string previousState, string newState)
		{
            if (ExitState != null)
            {
                ExitState.Invoke(Owner, new StateChangedEventArgs(previousState, newState));
            }
		}

		/// <summary>
		/// Example from "" to "Idle": ChangingState, no ExitState because the previous name is
		/// empty, state set, EnterState, then SequenceStart and PostEnterState. Calling with the
		/// current name does nothing.
		/// </summary>
		public void ChangeState(string newState)
		{
            // Check if newState differs from current one.
            if (state != newState)
			{
                // A handler asking for a different state during the guarded phase gets a
                // SequenceException; asking for the name currently held in state returns quietly
                // through the comparison above.
                if (isChangingState)
                {
                    throw new SequenceException("A ChangeState was called in a ChangeState, this is forbidden");
                }
                isChangingState = true;

                string previousState = state;

                try
                {
                    OnChangingState(previousState, newState);

                    if (!String.IsNullOrEmpty(previousState))
                    {
                        OnExitState(previousState, newState);
                    }

                    // Assigned after ExitState, so ExitState handlers still read the old State and
                    // EnterState handlers read the new one.
                    state = newState;

                    if (!String.IsNullOrEmpty(newState))
                    {
                        OnEnterState(previousState, newState);
                    }
                }
                finally
                {
                    // Reset even when a handler throws, so later transitions still work; the
                    // exception then skips SequenceStart and PostEnterState.
                    isChangingState = false;
                }

                // Raised after the guard is released, so these handlers may call ChangeState
                // themselves.
                if (SequenceStart != null)
                {
                    SequenceStart(Owner, EventArgs.Empty);
                }

                if (PostEnterState != null)
                {
                    PostEnterState.Invoke(Owner, new StateChangedEventArgs(previousState, newState));
                }
			}
		}

        public void Start()
        {
            if (SequenceStart != null)
            {
                // Unlike ChangeState, this passes the machine itself rather than Owner as sender.
                SequenceStart(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Get current state.
        /// </summary>
		public string State
		{
			get { return state; }
            set { ChangeState(value); }
        }

		/// <summary>
		/// Get owner, which is parent object AND / OR this itself (automatic).
		/// </summary>
        public object Owner
        {
            get;
            private set;
        }
		
        #region events
        public event EventHandler SequenceStart;
        #endregion
    }

    

}
