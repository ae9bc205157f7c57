/*
 * Defines the block kinds, a name, value and scripted-flag record for block properties, and the
 * handler delegate with event arguments that pass one block to subscribers.
 */
using System;

namespace Ixtarex.Sequences
{
    public enum BlockType
    {
        None = 0,
        Event = 1,
        Action = 2,
        Value = 3,
        State = 4
    }

    public struct BlockPropertyInfo
    {
        public string Name;
        public object Value;
        public bool Scripted;
    }

    public delegate void BlockEventHandler(object sender, BlockEventArgs e);

    public class BlockEventArgs : EventArgs
    {
        public BlockEventArgs(Block block)
        {
            Block = block;
        }

        public Block Block { get; private set; }
    }
}
