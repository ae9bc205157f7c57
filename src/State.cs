namespace Ixtarex.Sequences
{
    /// <summary>
    /// Handler signature for sub state machine events.
    /// </summary>
    public delegate void SubStateMachineDelegate(object sender, SubStateMachineEventArgs e);
}
