/*
 * Branches a sequence: the In entry returns Result.True when the Bool parameter is set and
 * Result.False otherwise, with attributes marking the entry and the parameter.
 */
using System;

namespace Ixtarex.Sequences
{
    [SequenceBlock("If", "Action")]
    public class IfBlock
    {
        public enum Result
        {
            True,
            False
        }

        [BlockEntry()]
        public Result In(IScriptContext context)
        {
            if(Bool)
            {
                return Result.True;
            }
            else
            {
                return Result.False;
            }
        }

        [BlockParameter()]
        public bool Bool
        {
            get;
            set;
        }
    }
}
