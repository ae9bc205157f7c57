/*
 * An exception for sequence errors that can carry the Block it concerns; with the message-only
 * constructor, Block stays null.
 */
using System;

namespace Ixtarex.Sequences
{
    public class SequenceException : Exception
    {
        public SequenceException(string message)
            : base(message)
        {
        }

        public SequenceException(Block block, string message)
            : base(message)
        {
            Block = block;
        }

        public Block Block { get; private set; }
    }
}
