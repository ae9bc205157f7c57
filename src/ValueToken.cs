/*
 * Token that carries a single value, exposed as an object.
 */
using Ixtarex.Util;

namespace Ixtarex.Sequences
{
    public interface ValueToken : Token
    {
        object Value { get; }
    }
}
