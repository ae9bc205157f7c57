/*
 * Tests Sequence editing. Adding and removing blocks and links raises matching events, and a
 * retargeted link moves from one parameter to another. Blocks rebuild their connections when their
 * properties change, unless DisableOnChangeEvent is set. Also covered: renaming expression
 * parameters, finding the entry and master state blocks, and sequence fragments dropping links to
 * blocks they lack.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Ixtarex.Sequences.Tests
{
    public class EditingTests
    {
        [Fact]
        public void EditsRaiseTheirEvents()
        {
            Sequence sequence = new Sequence("");
            List<string> events = new List<string>();
            sequence.BlockAdded += (s, e) => events.Add("BlockAdded " + e.Block.Text);
            sequence.BlockRemoved += (s, e) => events.Add("BlockRemoved " + e.Block.Text);
            sequence.LinkAdded += (s, e) => events.Add("LinkAdded " + e.Link.Target.Name);
            sequence.LinkChanged += (s, e) => events.Add("LinkChanged " + e.Link.Target.Name);
            sequence.LinkRemoved += (s, e) => events.Add("LinkRemoved " + e.Link.Target.Name);
            int changes = 0;
            sequence.Changed += (s, e) => changes++;

            ConstantBlock constant = new ConstantBlock { ConstantValue = "2" };
            ExpressionBlock expression = new ExpressionBlock { ExpressionString = "a + b" };
            sequence.AddBlock(constant);
            sequence.AddBlock(expression);
            Link link = new Link(constant.GetConnection("get"), expression.FindParameter("a"));
            sequence.AddLink(link);
            // ChangeLink raises LinkChanged twice on the same link, first while it still targets
            // "a", then after it targets "b".
            sequence.ChangeLink(link, link.Source, expression.FindParameter("b"));
            Assert.Empty(expression.FindParameter("a").Links);
            Assert.Same(link, expression.FindParameter("b").Links.Single());
            // Removing a block removes its links first, so LinkRemoved comes before BlockRemoved.
            sequence.RemoveBlock(constant);

            Assert.Equal(new[] { "BlockAdded 2", "BlockAdded a + b", "LinkAdded a", "LinkChanged a", "LinkChanged b", "LinkRemoved b", "BlockRemoved 2" }, events);
            Assert.Empty(expression.FindParameter("b").Links);
            Assert.Same(expression, sequence.Blocks.Single());
            // One edit may raise Changed more than once, hence at least, not equal.
            Assert.True(changes >= events.Count);
        }

        [Fact]
        public void ChangedBlockReinitialisesItself()
        {
            Sequence sequence = new Sequence("");
            ExpressionBlock expression = new ExpressionBlock();
            IncrementalSwitchBlock incrementalSwitch = new IncrementalSwitchBlock();
            sequence.AddBlock(expression);
            sequence.AddBlock(incrementalSwitch);
            List<Block> changed = new List<Block>();
            sequence.BlockChanged += (s, e) => changed.Add(e.Block);

            // The new expression makes parameter connections in order of appearance. Count 2 gives
            // outputs "0" and "1" plus "default".
            expression.ExpressionString = "a + b";
            incrementalSwitch.Count = 2;

            Assert.Equal("a + b", expression.Text);
            Assert.Equal(new[] { "a", "b" }, expression.GetParameterConnections().Select(c => c.Name));
            Assert.Equal(new[] { "0", "1", "default" }, incrementalSwitch.Connections.Where(c => c.Type == ConnectionType.Output).Select(c => c.Name));
            Assert.Contains(expression, changed);
            Assert.Contains(incrementalSwitch, changed);

            changed.Clear();
            // With DisableOnChangeEvent set, a new ExpressionString raises no BlockChanged and
            // does not rebuild: Text stays "a + b".
            expression.DisableOnChangeEvent = true;
            expression.ExpressionString = "c";
            Assert.Empty(changed);
            Assert.Equal("a + b", expression.Text);
        }

        [Fact]
        public void RenamingAParameterRenamesOnlyThatSymbol()
        {
            ExpressionBlock expression = new ExpressionBlock { ExpressionString = "a + ab" };
            // Renaming matches whole symbols, so "ab" stays as it is.
            expression.RenameParam("a", "x");

            Assert.Equal("x + ab", expression.ExpressionString);
            Assert.Equal(new[] { "x", "ab" }, expression.GetParameterConnections().Select(c => c.Name));
        }

        [Fact]
        public void StateBlocksAndFragments()
        {
            Sequence sequence = new Sequence("");
            StateBlock entry = new StateBlock { State = "Entry" };
            StateBlock walk = new StateBlock { State = "Walk" };
            StateBlock walkCopy = new StateBlock { State = "Walk" };
            StateBlock stop = new StateBlock { State = "Stop" };
            foreach (StateBlock state in new[] { entry, walk, walkCopy, stop })
            {
                sequence.AddBlock(state);
            }
            Link toWalk = new Link(entry.OutConnection, walkCopy.InConnection);
            Link toStop = new Link(walk.OutConnection, stop.InConnection);
            sequence.AddLink(toWalk);
            sequence.AddLink(toStop);

            Assert.Same(entry, sequence.GetEntryStateBlock());
            // A second block with an existing state name is a copy whose master is the first
            // block. The master itself and a state used only once give null.
            Assert.Same(walk, sequence.GetMasterStateBlock(walkCopy));
            Assert.Null(sequence.GetMasterStateBlock(walk));
            Assert.Null(sequence.GetMasterStateBlock(stop));

            SequenceFragment fragment = sequence.GetGlobalFragment();
            Assert.Equal(4, fragment.Blocks.Count());
            Assert.Equal(new[] { toWalk, toStop }, fragment.Links);
            // Both links touch walk or walkCopy, so removing those two blocks leaves no links.
            fragment.RemoveBlocks(new[] { walk, walkCopy });
            Assert.Empty(fragment.Links);

            SequenceFragment part = new SequenceFragment(new Block[] { entry, walkCopy, stop }, sequence.Links);
            // toStop starts at walk, which this fragment lacks, so it is dropped. Both ends of
            // toWalk are present, so it stays.
            part.RemoveDanglingLinks();
            Assert.Equal(new[] { toWalk }, part.Links);
        }
    }
}
