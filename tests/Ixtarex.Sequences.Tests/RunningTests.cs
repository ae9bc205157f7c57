/*
 * Runs small sequences built from XML on a Hero component and checks what they do. The sequences
 * cover event blocks fired by Door.Knock, If branching on an expression, events limited to states,
 * WaitTime, IncrementalSwitch, method and property blocks and variable contexts. They also check
 * the SequenceException raised when a block's target cannot be found. Each test loads blocks and
 * links through Helpers.Xml and SequenceLoader.FromString, starts the component, then drives it by
 * knocking the door or calling Update. It then reads the resulting State or variables. A link
 * names a connection as block Id, a dot and the connection name.
 */
using System.Linq;
using Ixtarex.Engine;
using Xunit;

namespace Ixtarex.Sequences.Tests
{
    public class RunningTests
    {
        private const string DoorClass = "Ixtarex.Sequences.Tests.Door";
        /// <summary>
        /// Entry event on the component's own SequenceStart; tests that begin with it expect their
        /// chain to run when the component starts.
        /// </summary>
        private const string Start = "<Event Id='1' SenderClassName='Ixtarex.Engine.SequenceComponent' EventName='SequenceStart' />";

        /// <summary>
        /// Loads the XML with the component as owner and starts the component on it, returning the
        /// sequence so a test can reach its blocks; events must be bound once this returns, since
        /// tests knock the door right after.
        /// </summary>
        private static Sequence Run(SequenceComponent component, string blocks, string links)
        {
            Sequence sequence = SequenceLoader.FromString(Helpers.Xml(blocks, links), component, true);
            component.Start(sequence);
            return sequence;
        }

        [Fact]
        public void EventRunsActionBlocksUntilTheStateChanges()
        {
            Door door = new Door();
            SequenceComponent component = Helpers.Hero(door);
            // Knocked passes its Strength argument into the expression, whose bool result picks
            // If's True or False output, setting the state to Open or Shut.
            Sequence sequence = Run(component,
                "<Event Id='1' SenderClassName='" + DoorClass + "' EventName='Knocked' />" +
                "<Expression Id='2' ExpressionString='Strength &gt; 2' />" +
                "<If Id='3' />" +
                "<ChangeState Id='4' State='Open' />" +
                "<ChangeState Id='5' State='Shut' />",
                "<Link Source='1.out' Target='2.in' /><Link Source='1.Strength' Target='2.Strength' />" +
                "<Link Source='2.out' Target='3.In' /><Link Source='2.result' Target='3.Bool' />" +
                "<Link Source='3.True' Target='4.in' /><Link Source='3.False' Target='5.in' />");

            // Strength 1 fails "Strength > 2", so the False branch sets Shut; strength 3 then
            // passes and the True branch sets Open.
            door.Knock(1);
            Assert.Equal("Shut", component.State);
            door.Knock(3);
            Assert.Equal("Open", component.State);

            // After Unbind the knock no longer reaches the sequence, so a weak knock leaves Open
            // instead of setting Shut.
            sequence.EntryPoints.OfType<EventBlock>().Single().Unbind();
            door.Knock(1);
            Assert.Equal("Open", component.State);
        }

        [Fact]
        public void EventBlockRunsOnlyInItsStates()
        {
            Door door = new Door();
            SequenceComponent component = Helpers.Hero(door);
            // The event is limited to the states Open and Ajar, given as a comma-separated list.
            Run(component,
                "<Event Id='1' SenderClassName='" + DoorClass + "' EventName='Knocked' States='Open, Ajar' /><ChangeState Id='2' State='Shut' />",
                "<Link Source='1.out' Target='2.in' />");

            // The component starts in the empty state, which is not listed, so this knock does
            // nothing; after moving to Ajar the same knock reaches ChangeState.
            door.Knock(1);
            Assert.Equal("", component.State);
            component.StateMachine.ChangeState("Ajar");
            door.Knock(1);
            Assert.Equal("Shut", component.State);
        }

        [Fact]
        public void WaitTimeStaysPendingUntilItsTimeHasPassed()
        {
            SequenceComponent component = Helpers.Hero(new Door());
            // The constant 1 feeds WaitTime's time input, so the wait is one second of Update
            // time.
            Run(component,
                Start + "<WaitTime Id='2' /><Constant Id='3' ConstantValue='1' /><ChangeState Id='4' State='Done' />",
                "<Link Source='1.out' Target='2.in' /><Link Source='3.get' Target='2.time' /><Link Source='2.out' Target='4.in' />");

            // After two updates of 0.5 the state is still empty; only the further update of 0.1
            // lets the chain reach Done, so the wait is expected to end only once more than one
            // second has built up.
            component.Update(0.5f);
            component.Update(0.5f);
            Assert.Equal("", component.State);
            component.Update(0.1f);
            Assert.Equal("Done", component.State);
        }

        [Fact]
        public void IncrementalSwitchStepsThroughItsOutputsThenDefault()
        {
            Door door = new Door();
            SequenceComponent component = Helpers.Hero(door);
            // Count 2 gives the outputs 0 and 1 plus default.
            Run(component,
                "<Event Id='1' SenderClassName='" + DoorClass + "' EventName='Knocked' />" +
                "<IncrementalSwitch Id='2' Count='2' />" +
                "<ChangeState Id='3' State='A' /><ChangeState Id='4' State='B' /><ChangeState Id='5' State='C' />",
                "<Link Source='1.out' Target='2.in' /><Link Source='2.0' Target='3.in' />" +
                "<Link Source='2.1' Target='4.in' /><Link Source='2.default' Target='5.in' />");

            // Each knock advances the switch by one output: the first knock goes to 0 (A) and the
            // second to 1 (B); once both are used, every later knock takes default (C), which
            // builds "ABCC".
            string states = "";
            for (int i = 0; i < 4; i++)
            {
                door.Knock(1);
                states += component.State;
            }
            Assert.Equal("ABCC", states);
        }

        [Fact]
        public void MethodTakesValueBlocksAndItsEventOutRunsTheBlocksBehindIt()
        {
            // Width 7 is the base that Close adds its by argument to.
            Door door = new Door { Width = 7 };
            SequenceComponent component = Helpers.Hero(door);
            // Constant 3 feeds both Paint's coats and Close's by, and Gate is Paint's target.
            // Paint sets Height to 3 and returns 6 into the local variable paint, because Gate is
            // a GameObject. Paint's out then runs Close, which triggers its closed event-out with
            // 7 + 3 = 10. The plain closed output runs ChangeState, while closed_Int32 carries the
            // value 10 into the global variable closed.
            Run(component,
                Start +
                "<Method Id='2' ClassName='" + DoorClass + "' MethodName='Paint' />" +
                "<Constant Id='3' ConstantValue='3' /><ObjectReference Id='4' ObjectName='Gate' />" +
                "<Variable Id='5' VariableName='paint' />" +
                "<Method Id='6' ClassName='" + DoorClass + "' MethodName='Close' />" +
                "<Variable Id='7' VariableName='closed' Context='Global' />" +
                "<ChangeState Id='8' State='Closed' />",
                "<Link Source='1.out' Target='2.in' /><Link Source='3.get' Target='2.coats' />" +
                "<Link Source='4.get' Target='2.target' /><Link Source='2.result' Target='5.set' />" +
                "<Link Source='2.out' Target='6.in' /><Link Source='6.closed' Target='8.in' />" +
                "<Link Source='6.closed_Int32' Target='7.set' /><Link Source='3.get' Target='6.by' />");

            Assert.Equal(3, door.Height);
            Assert.Equal(6, component.GetVariable("paint"));
            Assert.Equal(10, component.GetVariable("closed", VariableContext.Global));
            Assert.Equal("Closed", component.State);
        }

        [Fact]
        public void PropertyBlocksReadAndWriteAComponent()
        {
            // Width 3 is the value GetProperty reads and the Property block then writes into
            // Height.
            Door door = new Door { Width = 3 };
            SequenceComponent component = Helpers.Hero(door);
            // GetProperty's value feeds the Property block's set, copying Width into Height; its
            // out then runs SetProperty, which writes the constant 5 into Width.
            Sequence sequence = Run(component,
                Start +
                "<GetProperty Id='2' ClassName='" + DoorClass + "' PropertyName='Width' />" +
                "<Property Id='3' ClassName='" + DoorClass + "' PropertyName='Height' />" +
                "<SetProperty Id='4' ClassName='" + DoorClass + "' PropertyName='Width' />" +
                "<Constant Id='5' ConstantValue='5' />",
                "<Link Source='1.out' Target='2.in' /><Link Source='2.value' Target='3.set' />" +
                "<Link Source='2.out' Target='4.in' /><Link Source='5.get' Target='4.value' />");

            Assert.Equal(3, door.Height);
            Assert.Equal(5, door.Width);
            // The Property block's DataType follows the property it targets, here int for Height.
            Assert.Equal(typeof(int), sequence.Blocks.OfType<PropertyBlock>().Single().DataType);
        }

        [Fact]
        public void VariableContextsKeepTheirValuesApart()
        {
            // These VariableBlocks are used without a sequence; Set and Get take the component
            // whose values they read or write.
            SequenceComponent first = Helpers.Hero(new Door());
            SequenceComponent second = Helpers.Hero(new Door());
            VariableBlock global = new VariableBlock { VariableName = "shared.apart", Context = VariableContext.Global };
            VariableBlock local = new VariableBlock { VariableName = "apart", InitialValue = "1" };
            VariableBlock fiber = new VariableBlock { VariableName = "apart", Context = VariableContext.Fiber };

            global.Set(first, 5);
            local.Set(first, 2);
            fiber.Set(first, 3);

            // The global value written through first is seen from second. The local value 2 stays
            // with first, while second has none and yields InitialValue "1" as the int 1. The
            // Fiber value reads back from first.
            Assert.Equal(5, global.Get(second));
            Assert.Equal(2, local.Get(first));
            Assert.Equal(1, local.Get(second));
            Assert.Equal(3, fiber.Get(first));
        }

        [Fact]
        public void MissingTargetsRaiseSequenceException()
        {
            SequenceComponent component = Helpers.Hero(new Door());
            // bare's game object carries no Door, while the Hero object made by Helpers.Hero does.
            SequenceComponent bare = new SequenceComponent(new GameObject("Bare"));

            MethodBlock noClass = new MethodBlock { ClassName = "Nowhere.Door", MethodName = "Paint" };
            // Init is expected to fail with SequenceException when the class is unknown, the
            // method is not scriptable or no instance of the class exists, and the exception's
            // Block names the failing block.
            Assert.Contains("Class", Assert.Throws<SequenceException>(() => noClass.Init(component)).Message);
            MethodBlock notScriptable = new MethodBlock { ClassName = "Ixtarex.Sequences.Tests.Door", MethodName = "Hidden" };
            SequenceException exception = Assert.Throws<SequenceException>(() => notScriptable.Init(component));
            Assert.Same(notScriptable, exception.Block);
            MethodBlock noInstance = new MethodBlock { ClassName = "Ixtarex.Sequences.Tests.Door", MethodName = "Paint" };
            Assert.Contains("Instance", Assert.Throws<SequenceException>(() => noInstance.Init(bare)).Message);
            // A static scriptable method needs no instance, so Init on bare succeeds and Run
            // continues to the out connection.
            MethodBlock staticMethod = new MethodBlock { ClassName = "Ixtarex.Sequences.Tests.Door", MethodName = "Count" };
            staticMethod.Init(bare);
            Assert.Same(staticMethod.OutConnection, staticMethod.Run(staticMethod.InConnection, bare).NextConnection);

            // A Property block needs an object with the class at Init. A missing property fails
            // Init for Property but only Run for GetProperty. SetProperty fails at Run on bare
            // even without Init.
            PropertyBlock noObject = new PropertyBlock { ClassName = "Ixtarex.Sequences.Tests.Door", PropertyName = "Width" };
            Assert.StartsWith("Object", Assert.Throws<SequenceException>(() => noObject.Init(bare)).Message);
            PropertyBlock noProperty = new PropertyBlock { ClassName = "Ixtarex.Sequences.Tests.Door", PropertyName = "Depth" };
            Assert.StartsWith("Property", Assert.Throws<SequenceException>(() => noProperty.Init(component)).Message);
            GetPropertyBlock getMissing = new GetPropertyBlock { ClassName = "Ixtarex.Sequences.Tests.Door", PropertyName = "Depth" };
            getMissing.Init(component);
            Assert.Throws<SequenceException>(() => getMissing.Run(getMissing.InConnection, component));
            SetPropertyBlock setMissing = new SetPropertyBlock { ClassName = "Ixtarex.Sequences.Tests.Door", PropertyName = "Width" };
            Assert.Throws<SequenceException>(() => setMissing.Run(setMissing.InConnection, bare));

            // ObjectReference fails at Init when it finds no game object named Tower.
            ObjectReferenceBlock noGameObject = new ObjectReferenceBlock { ObjectName = "Tower" };
            Assert.Throws<SequenceException>(() => noGameObject.Init(component));

            // An unknown event passes both Init overloads and fails only when Bind attaches it to
            // the component.
            EventBlock noEvent = new EventBlock { SenderClassName = "Ixtarex.Sequences.Tests.Door", EventName = "Slammed" };
            noEvent.Init();
            noEvent.Init(component);
            Assert.Throws<SequenceException>(() => noEvent.Bind(component));
        }
    }
}
