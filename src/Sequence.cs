/*
 * Holds a graph of blocks joined by links, keeping all blocks in one list and the event blocks,
 * which act as entry points, in a second list. Links are not stored here: each link is registered
 * on its source and target connections, and the Links property gathers them back from every
 * block's connections. Adding, removing or editing a block or link raises a specific event
 * followed by Changed. The sequence subscribes to each added block's and link's own Changed event
 * to forward their edits. Removing a block first removes every link attached to it, so no
 * connection keeps a link to a block that left the sequence.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixtarex.Sequences
{
    public class Sequence
    {
        #region Debugging info
        public static object GameInterface;
        public string DefaultDomain { get; set; }
        /// <summary>
        /// Null when the sequence was built without a file path; otherwise created from that path
        /// and released through Dispose.
        /// </summary>
        public SequenceDebugContext DebugContext { get; private set; }

        public event InstanceEventHandler BreakpointReached;

        #endregion

        #region Constructors

        public Sequence(string filePath)
        {
            blocks = new List<Block>();
            eventBlocks = new List<Block>();

            DefaultDomain = "Script";
            DebugContext = string.IsNullOrEmpty(filePath) ? null : SequenceDebugContext.CreateContext(filePath);
        }

        /// <summary>
        /// Releases this sequence's reference on the debug context, and does nothing when no file
        /// path was given.
        /// </summary>
        public void Dispose()
        {
            if (DebugContext != null)
                DebugContext.RemoveRef();
        }

        #endregion

        #region Interface

        /// <summary>
        /// Only EventBlocks appear here, in the order they were added until SortEventBlocks
        /// reorders them.
        /// </summary>
        public IEnumerable<Block> EntryPoints
        {
            get { return eventBlocks; }
        }

        /// <param name="keepSerialHints">Allows you to trick the serializer into 
        /// preserving the ordering after XML serialization and deserialization</param>
        public void AddBlock(Block block, bool keepSerialHints = false)
        {
            if (!keepSerialHints)
                block.SerialHints = null;

            bool notify = false;

            // A block already present is not added or subscribed again and raises no BlockAdded,
            // so a repeated call leaves one entry and one handler; the event-block list is checked
            // on its own.
            if (!blocks.Contains(block))
            {
                blocks.Add(block);
                block.Changed += block_Changed;
                notify = true;
            }

            if (block is EventBlock && !eventBlocks.Contains(block))
            {
                eventBlocks.Add(block);
            }

            if (notify)
                OnBlockAdded(block);
        }

        public void RemoveBlock(Block block)
        {
            bool notify = false;

            if (blocks.Contains(block))
            {
                // Links are copied to an array first because RemoveLink detaches each one from the
                // connections being enumerated; LinkRemoved fires for each before BlockRemoved.
                foreach (Link l in block.Connections.SelectMany(c => c.Links).ToArray())
                {
                    RemoveLink(l);
                }

                blocks.Remove(block);
                block.Changed -= block_Changed;
                notify = true;
            }

            if (eventBlocks.Contains(block))
            {
                eventBlocks.Remove(block);
            }

            if (notify)
                OnBlockRemoved(block);
        }

        /// <summary>
        /// Registers the link on both its source and target connections, which is why Links must
        /// apply Distinct; no duplicate check is made here.
        /// </summary>
        public void AddLink(Link link)
        {
            link.Source.AddLink(link);
            link.Target.AddLink(link);
            link.Changed += link_Changed;
            OnLinkAdded(link);
        }
        public void RemoveLink(Link link)
        {
            link.Source.RemoveLink(link);
            link.Target.RemoveLink(link);
            link.Changed -= link_Changed;
            OnLinkRemoved(link);
        }
        /// <summary>
        /// Detaches the link from the old connections before reassigning, so neither old endpoint
        /// keeps it; unlike AddLink and RemoveLink, no events are raised.
        /// </summary>
        public void ChangeLink(Link link, Connection source, Connection target)
        {
            link.Source.RemoveLink(link);
            link.Target.RemoveLink(link);
            link.Source = source;
            link.Target = target;
            link.Source.AddLink(link);
            link.Target.AddLink(link);
        }

        /// <summary>
        /// Orders event blocks by the nesting depth of their first state, counted as dots: exit
        /// events come before all others, deeper exits first, while other events go shallower
        /// first. For example, non-exit states "A" (0 dots) and "A.B" (1 dot) give 0 - 1 = -1, so
        /// "A" sorts first; as exits, 1 - 0 = 1 puts "A.B" first. A block with no states compares
        /// equal to anything.
        /// </summary>
        int CompareEvents(Block blockA, Block blockB)
        {
            EventBlock eventA = blockA as EventBlock;
            EventBlock eventB = blockB as EventBlock;

            List<string> statesA = eventA.StatesList;
            List<string> statesB = eventB.StatesList;

            if (statesA.Count == 0 || statesB.Count == 0)
            {
                return 0;
            }

            int countA = statesA[0].Count(s => s == '.');
            int countB = statesB[0].Count(s => s == '.');

            bool isExitA = eventA.Text == StateMachine.EXIT_STATE_TXT;
            bool isExitB = eventB.Text == StateMachine.EXIT_STATE_TXT;

            if (isExitA && isExitB)
                return (countB - countA);
            else if (!isExitA && !isExitB)
                return (countA - countB);
            else if (isExitA && !isExitB)
                return -1;
            else // (!isExitA && isExitB)
                return 1;
        }

        public void SortEventBlocks()
        {
            // List.Sort is not stable, so blocks that compare equal may change their relative
            // order.
            eventBlocks.Sort(this.CompareEvents);
        }

        /// <summary>
        /// Forwards an edit inside a subscribed link as LinkChanged and then Changed.
        /// </summary>
        private void link_Changed(object sender, EventArgs e)
        {
            Link link = (Link)sender;
            this.OnLinkChanged(link);
            this.OnChanged();
        }

        private void block_Changed(object sender, EventArgs e)
        {
            Block block = (Block)sender;
            this.OnBlockChanged(block);
            this.OnChanged();
        }

        /// <summary>
        /// Each On method raises its specific event, when anyone listens, before the general
        /// Changed event.
        /// </summary>
        protected void OnBlockAdded(Block block)
        {
            if (BlockAdded != null)
                BlockAdded(this, new BlockEventArgs(block));

            OnChanged();
        }

        protected void OnBlockChanged(Block block)
        {
            if (BlockChanged != null)
                BlockChanged(this, new BlockEventArgs(block));

            OnChanged();
        }

        protected void OnBlockRemoved(Block block)
        {
            if (BlockRemoved != null)
                BlockRemoved(this, new BlockEventArgs(block));

            OnChanged();
        }

        protected void OnLinkAdded(Link link)
        {
            if (LinkAdded != null)
                LinkAdded(this, new LinkEventArgs(link));

            OnChanged();
        }

        protected void OnLinkChanged(Link link)
        {
            if (LinkChanged != null)
                LinkChanged(this, new LinkEventArgs(link));

            OnChanged();
        }

        protected void OnLinkRemoved(Link link)
        {
            if (LinkRemoved != null)
                LinkRemoved(this, new LinkEventArgs(link));

            OnChanged();
        }

        protected void OnChanged()
        {
            if (Changed != null)
                Changed(this, EventArgs.Empty);
        }

        /// <summary>
        /// Returns null when the block has no state or already has outgoing links; otherwise
        /// returns the first other state block with the same text that does have outgoing links, or
        /// null if there is none.
        /// </summary>
        public StateBlock GetMasterStateBlock(StateBlock block)
        {
            if (string.IsNullOrEmpty(block.State))
                return null;

            if (block.OutConnection.Links.Count() > 0)
                return null;

            return this.Blocks.OfType<StateBlock>()
                .FirstOrDefault(b => (b != block) && (b.Text == block.Text) && (b.OutConnection.Links.Count() > 0));
        }

        public StateBlock GetEntryStateBlock()
        {
            // Only a block whose State is exactly "Entry" qualifies; null if none.
            return this.Blocks.OfType<StateBlock>()
                .FirstOrDefault(b => b.State == "Entry");
        }

        public SequenceFragment GetGlobalFragment()
        {
            // The fragment constructor copies both sequences into lists, so the fragment is a
            // snapshot unaffected by later edits to this sequence.
            return new SequenceFragment(
                this.Blocks,
                this.Links);
        }

        #region Events
        
        public event BlockEventHandler BlockAdded;
        public event BlockEventHandler BlockChanged;
        public event BlockEventHandler BlockRemoved;
        
        public event LinkEventHandler LinkAdded;
        public event LinkEventHandler LinkChanged;
        public event LinkEventHandler LinkRemoved;

        public event EventHandler Changed;

        #endregion

        #endregion

        #region Data Members

        private List<Block> blocks;
        /// <summary>
        /// Every entry here was also added to blocks by AddBlock.
        /// </summary>
        private List<Block> eventBlocks;

        public IEnumerable<Block> Blocks { get { return blocks; } }

        public IEnumerable<Link> Links
        {
            get
            {
                // Computed on each enumeration; Distinct drops the second copy of a link whose
                // source and target both sit on blocks of this sequence.
                return this.blocks
                    .SelectMany(n => n.Connections.SelectMany(c => c.Links))
                    .Distinct();
            }
        }
        #endregion
    }
}
