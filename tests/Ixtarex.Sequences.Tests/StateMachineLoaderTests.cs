/*
 * Tests how SequenceLoader turns state-machine XML into an ordinary event sequence and how it
 * loads sub-state machines from files. Each test gets its own temporary folder ending in
 * game/Sequences. The constructor creates it and Dispose removes it together with its two parent
 * levels, so files made by Write are gone after each test. The main test checks the generated
 * blocks, then drives the component through Update, changing a variable and a Door property so
 * that the guarded transitions fire.
 */
using System;
using System.IO;
using System.Linq;
using Ixtarex.Engine;
using Xunit;

namespace Ixtarex.Sequences.Tests
{
    public class StateMachineLoaderTests : IDisposable
    {
        private string folder;

        public StateMachineLoaderTests()
        {
            folder = Path.Combine(Path.GetTempPath(), "ixtarex-" + Guid.NewGuid().ToString("N"), "game", "Sequences");
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            // Going up two levels from Sequences reaches the random ixtarex folder, so the whole
            // tree is deleted, not just Sequences.
            Directory.Delete(Path.GetDirectoryName(Path.GetDirectoryName(folder)), true);
        }

        /// <summary>
        /// Entry leads to Idle without a guard. Idle goes to Run when the variable speed is above
        /// 2, and Run goes back to Idle when the Door's Width is below 1. A link's Text holds its
        /// guard, with &amp;gt; and &amp;lt; escaped for XML.
        /// </summary>
        private const string Machine =
            "<State Id='1' State='Entry' /><State Id='2' State='Idle' /><State Id='3' State='Run' />";
        private const string MachineLinks =
            "<Link Source='1.out' Target='2.in' />" +
            "<Link Source='2.out' Target='3.in' Text='speed &gt; 2' />" +
            "<Link Source='3.out' Target='2.in' Text='Ixtarex.Sequences.Tests.Door:Width &lt; 1' />";

        [Fact]
        public void StateMachineBecomesAnEventSequenceThatRunsItsStates()
        {
            Door door = new Door { Width = 4 };
            SequenceComponent component = Helpers.Hero(door);
            Sequence sequence = SequenceLoader.FromString(Helpers.Xml(Machine, MachineLinks), component, false, false, false, true);

            // Each non-entry state gets a PostEnterState and an UpdateState event limited to it,
            // while the entry becomes a SequenceStart event with no states.
            Assert.Equal(new[] { "PostEnterState:Idle", "PostEnterState:Run", "SequenceStart:", "UpdateState:Idle", "UpdateState:Run" },
                sequence.EntryPoints.OfType<EventBlock>().Select(e => e.Text + ":" + e.States).OrderBy(s => s));
            // The Door:Width guard keeps its class in the PropertyBlock's FullName but reads as
            // plain Width in the expression; speed becomes a VariableBlock.
            Assert.Equal(new[] { "speed > 2", "Width < 1" }, sequence.Blocks.OfType<ExpressionBlock>().Select(e => e.ExpressionString).OrderBy(s => s));
            Assert.Equal("speed", sequence.Blocks.OfType<VariableBlock>().Single().VariableName);
            Assert.Equal("Ixtarex.Sequences.Tests.Door:Width", sequence.Blocks.OfType<PropertyBlock>().Single().FullName);
            // Each guard gets an If, and each link a ChangeState: Idle twice, from Entry and from
            // Run, and Run once.
            Assert.Equal(2, sequence.Blocks.OfType<SimpleBlock>().Count(b => b.ClassType == typeof(IfBlock)));
            Assert.Equal(new[] { "Idle", "Idle", "Run" }, sequence.Blocks.OfType<ChangeStateBlock>().Select(c => c.State).OrderBy(s => s));

            // Start runs Entry's chain into Idle. With speed 1 the Idle guard fails; at 3 the next
            // update moves to Run. Run stays while Width is 4, and with Width 0 Run's update
            // returns to Idle.
            component.SetVariable("speed", 1);
            component.Start(sequence);
            component.Update(0.1f);
            Assert.Equal("Idle", component.State);
            component.SetVariable("speed", 3);
            component.Update(0.1f);
            Assert.Equal("Run", component.State);
            component.Update(0.1f);
            Assert.Equal("Run", component.State);
            component.SetVariable("speed", 1);
            door.Width = 0;
            component.Update(0.1f);
            Assert.Equal("Idle", component.State);
        }

        /// <summary>
        /// Writes a sequence XML file into the test folder and returns its full path.
        /// </summary>
        private string Write(string name, string blocks, string links)
        {
            string path = Path.Combine(folder, name);
            File.WriteAllText(path, Helpers.Xml(blocks, links));
            return path;
        }

        [Fact]
        public void SubStateBlockLoadsItsFileBesideTheParent()
        {
            Write("door.xml", "<State Id='1' State='Entry' /><State Id='2' State='Opening' />", "<Link Source='1.out' Target='2.in' />");
            string main = Write("main.xml",
                "<State Id='1' State='Entry' /><SubStateMachine Id='2' State='Door' SubStateMachine='door.xml' />",
                "<Link Source='1.out' Target='2.in' />");

            // The file name door.xml in main.xml is expected to resolve in the same folder as
            // main.xml.
            Sequence sequence = SequenceLoader.FromFile(main, null, true, false, false, true);

            Sequence sub = sequence.Blocks.OfType<SubStateMachineBlock>().Single().SubSequence;
            Assert.Contains(sub.Blocks.OfType<StateBlock>(), s => s.State == "Opening");
        }

        [Fact]
        public void SubStateMachineBlocksArePrefixedAndLoseTheirEntry()
        {
            Write("door.xml",
                "<State Id='1' State='Entry' /><State Id='2' State='Opening' /><State Id='3' State='Open' /><Comment Id='4' Comment='note' />",
                "<Link Source='1.out' Target='2.in' /><Link Source='2.out' Target='3.in' />");
            // The block is built by hand, so main.xml need not exist; its path is only used to
            // locate door.xml.
            SubStateMachineBlock door = new SubStateMachineBlock { State = "Door", SubStateMachine = "door.xml" };

            // The prefix House and the block's State Door combine, so every sub-state name gains
            // the prefix House.Door.
            SequenceFragment fragment = SequenceLoader.CreateSubStateMachineBlocks(door, Path.Combine(folder, "main.xml"), true, null, "House");

            Assert.Single(fragment.Blocks.OfType<CommentBlock>());

            // Entry, Opening and Open become House.Door.Entry, House.Door.Opening and
            // House.Door.Open.
            Assert.Equal(new[] { "House.Door.Entry", "House.Door.Open", "House.Door.Opening" }, fragment.Blocks.OfType<StateBlock>().Select(s => s.State).OrderBy(s => s));
            // Only the Opening to Open link yields a ChangeState; the entry link yields none.
            Assert.Equal(new[] { "House.Door.Open" }, fragment.Blocks.OfType<ChangeStateBlock>().Select(c => c.State));
            // The sub-machine's entry gives no SequenceStart event, and every remaining event is
            // limited to House.Door.Opening.
            Assert.DoesNotContain(fragment.Blocks.OfType<EventBlock>(), e => e.Text == "SequenceStart");
            Assert.All(fragment.Blocks.OfType<EventBlock>(), e => Assert.Equal("House.Door.Opening", e.States));
            Assert.All(fragment.Links, l => Assert.Contains(l.Target.Block, fragment.Blocks));
        }
    }
}
