/*
 * Checks the order of the events StateMachine.ChangeState raises and which sender each gets. It
 * also checks that a ChangeState started inside another one throws without leaving the machine
 * stuck.
 */
using System.Collections.Generic;
using Xunit;

namespace Ixtarex.Sequences.Tests
{
    public class StateMachineTests
    {
        [Fact]
        public void ChangeStateRaisesItsEventsInOrder()
        {
            // SequenceStart and PostEnterState raised by ChangeState are expected to carry this
            // owner as sender.
            object owner = new object();
            StateMachine machine = new StateMachine(owner);
            List<string> events = new List<string>();
            machine.ChangingState += (s, e) => events.Add("Changing " + e.PreviousState + ">" + e.NewState);
            machine.ExitState += (s, e) => events.Add("Exit " + e.PreviousState);
            machine.EnterState += (s, e) => events.Add("Enter " + e.NewState);
            machine.SequenceStart += (s, e) => events.Add("SequenceStart " + (s == owner));
            machine.PostEnterState += (s, e) => events.Add("PostEnter " + e.NewState + " " + (s == owner));

            machine.ChangeState("Idle");
            // The direct assignment does not change the previous state the next ChangeState
            // reports, which is still Idle.
            machine.State = "Walk";
            machine.ChangeState("Walk");

            Assert.Equal("Walk", machine.State);
            // The first change has no Exit, since it starts from the empty state.
            Assert.Equal(new[]
            {
                "Changing >Idle", "Enter Idle", "SequenceStart True", "PostEnter Idle True",
                "Changing Idle>Walk", "Exit Idle", "Enter Walk", "SequenceStart True", "PostEnter Walk True"
            }, events);

            events.Clear();
            // Start alone raises only SequenceStart, and its sender is not the owner.
            machine.Start();
            Assert.Equal(new[] { "SequenceStart False" }, events);
        }

        [Fact]
        public void ChangeStateInsideAChangeStateThrows()
        {
            StateMachine machine = new StateMachine();
            machine.EnterState += (s, e) => { if (e.NewState == "Idle") machine.ChangeState("Other"); };

            // The nested change throws, yet the machine still accepts the next change.
            Assert.Throws<SequenceException>(() => machine.ChangeState("Idle"));
            machine.ChangeState("Walk");
            Assert.Equal("Walk", machine.State);
        }
    }
}
