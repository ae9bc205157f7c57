/*
 * Token is an empty marker; operator tokens combine a left and right value token.
 */
using System;

namespace Ixtarex.Sequences
{
    public interface Token
    {
    }

    public interface OperatorToken : Token
    {
        ValueToken Eval(ValueToken left, ValueToken right);

        OperatorType Type { get; }
        int Priority { get; }
    }
}
