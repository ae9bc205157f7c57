/*
 * Status codes for function calls, and the operator categories an operator token reports.
 */
using System;

namespace Ixtarex.Sequences
{
    public enum FunctionStatus
    {
        OK = 0,
        UndefinedFunction = 1,
        WrongParameterCount = 2
    }

    public enum OperatorType
    {
        Comparison = 0,
        Logical = 1,
        Decimal = 2,
        UnaryDecimal = 3
    }
}
