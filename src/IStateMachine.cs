/*
 * Contract for a string-named state machine: four transition events, a ChangeState request, the
 * current State and an Owner object.
 */
namespace Ixtarex.Sequences
{
    public interface IStateMachine
    {
        event StateChangedDelegate EnterState;
        event StateChangedDelegate PostEnterState;
        event StateChangedDelegate ChangingState;
        event StateChangedDelegate ExitState;

        void ChangeState(string newState);

        string State { get; }
        object Owner { get; }
    }
}
