/*
 * Holds an editable copy of a set of blocks and the links among them, separate from any sequence.
 * Blocks can be dropped together with every link touching them, and links whose ends fall outside
 * the kept blocks can be pruned.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixtarex.Sequences
{
    public class SequenceFragment
    {
        private List<Block> blocks;
        private List<Link> links;

        public IEnumerable<Block> Blocks
        {
            get { return this.blocks; }
        }

        public IEnumerable<Link> Links
        {
            get { return this.links; }
        }

        public SequenceFragment()
        {
            this.blocks = new List<Block>();
            this.links = new List<Link>();
        }

        public SequenceFragment(IEnumerable<Block> blocks, IEnumerable<Link> links)
        {
            this.blocks = blocks.ToList();
            this.links = links.ToList();
        }

        public void RemoveDanglingLinks()
        {
            // Keeps only links whose source and target blocks both remain in this fragment.
            this.links = new List<Link>(
                   this.links.Where(l =>
                            this.blocks.Contains(l.Source.Block) && this.blocks.Contains(l.Target.Block)));
        }

        public void RemoveBlocks(IEnumerable<Block> blocksToRemove)
        {
            // Links touching any removed block go first, so no kept link points at a block that is
            // removed.
            this.links.RemoveAll(l =>
                    blocksToRemove.Contains(l.Source.Block) || blocksToRemove.Contains(l.Target.Block));

            this.blocks.RemoveAll(b =>
                    blocksToRemove.Contains(b));
        }
    }
}
