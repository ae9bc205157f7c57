/*
 * Defines the tokens an expression is built from: value tokens holding a string, a float or a
 * bool, named variable and generic tokens, and operator tokens. Each operator has a fixed Priority
 * and OperatorType category, plus an Eval that takes two value tokens and returns a new one,
 * casting its operands to the types it expects. The classes with an Operator attribute are the
 * ones TokenFactory registers under their symbol; the two unary operators have none.
 */
using System;

namespace Ixtarex.Sequences
{
    /// <summary>
    /// Carries only a name, fixed at construction.
    /// </summary>
    public class GenericToken : Token
    {
        public GenericToken(string name)
            : base()
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    /// <summary>
    /// The Value setter casts, so assigning anything other than a string or null throws
    /// InvalidCastException.
    /// </summary>
    public class StringToken : ValueToken, Token
    {
        private string value;

        public StringToken(string value)
            :base()
        {
            this.Value = value;
        }

        /// <summary>
        /// Concatenates the two strings into a new token; neither operand changes.
        /// </summary>
        public static StringToken operator +(StringToken left, StringToken right)
        {
            return new StringToken((string)left.Value + (string)right.Value);
        }

        public object Value
        {
            get { return value; }
            set { this.value = (string)value; }
        }
    }

    /// <summary>
    /// Holds a float; each arithmetic operator unboxes both Values and returns a new token, leaving
    /// the operands unchanged.
    /// </summary>
    public class DecimalToken : ValueToken, Token
    {
        private float value;

        public DecimalToken(float value)
        {
            this.value = value;
        }

        public static DecimalToken operator +(DecimalToken left, DecimalToken right)
        {
            return new DecimalToken((float)left.Value + (float)right.Value);
        }

        public static DecimalToken operator -(DecimalToken left, DecimalToken right)
        {
            return new DecimalToken((float)left.Value - (float)right.Value);
        }

        public static DecimalToken operator *(DecimalToken left, DecimalToken right)
        {
            return new DecimalToken((float)left.Value * (float)right.Value);
        }

        /// <summary>
        /// Float division doesn't throw on zero: 1 / 0 gives positive infinity and 0 / 0 gives NaN.
        /// </summary>
        public static DecimalToken operator /(DecimalToken left, DecimalToken right)
        {
            return new DecimalToken((float)left.Value / (float)right.Value);
        }

        public object Value
        {
            get { return value; }
            // Value is an object, so the setter only accepts a boxed float; a boxed int or double
            // throws InvalidCastException when unboxed.
            set { this.value = (float)value; }
        }
    }

    public class BoolToken : ValueToken, Token
    {
        private bool value;

        /// <summary>
        /// Goes through the Value setter, where DecimalToken writes its field directly; both store
        /// the same unboxed value.
        /// </summary>
        public BoolToken (bool value)
        {
            this.Value = value;
        }

        /// <summary>
        /// Both operands are already evaluated, so this just combines two bools.
        /// </summary>
        public static BoolToken operator&(BoolToken left, BoolToken right)
        {
            return new BoolToken((bool)left.Value && (bool)right.Value);
        }

        public object Value
        {
            get { return value; }
            set { this.value = (bool)value; }
        }
    }

    /// <summary>
    /// Name is settable so that ExpressionBlock.RenameParam can rename a cached variable in place.
    /// </summary>
    public class VariableToken : Token
    {
        public VariableToken(string name)
        {
            Name = name;
        }

        public string Name { get; set; }
    }

    public class OperatorUnaryMinus : OperatorToken, Token
    {
        /// <summary>
        /// Priority 100 ranks the unary operators above every binary one: * and / are 11, + and -
        /// 10, comparisons 3, &amp;&amp; 2 and || 1.
        /// </summary>
        private const int priority = 100;

        public OperatorUnaryMinus()
            :base()
        {
            Type = OperatorType.UnaryDecimal;
        }
        /// <summary>
        /// Negates the left operand only; right is ignored, and left must be a DecimalToken.
        /// </summary>
        public ValueToken Eval(ValueToken left, ValueToken right)
        {
            return new DecimalToken(-(float)((DecimalToken)left).Value);
        }

        public OperatorType Type { get; private set; }

        public int Priority { get { return priority; } }
    }

        public class OperatorUnaryNot : OperatorToken, Token
    {
        private const int priority = 100;

        public OperatorUnaryNot()
            :base()
        {
            Type = OperatorType.UnaryDecimal;
        }
        /// <summary>
        /// Flips the bool in the left operand; right is unused, and left must be a BoolToken.
        /// </summary>
        public ValueToken Eval(ValueToken left, ValueToken right)
        {
            return new BoolToken(!(bool)((BoolToken)left).Value);
        }

        public OperatorType Type { get; private set; }

        public int Priority { get { return priority; } }
    }

    [Operator("+")]
    public class OperatorAdd : OperatorToken, Token
    {
        private const int priority = 10;

        public OperatorAdd()
            : base()
        {
            // Type is fixed per class: Decimal for arithmetic, Comparison for ordering and
            // equality, Logical for && and ||.
            Type = OperatorType.Decimal;
        }

        public ValueToken Eval(ValueToken left, ValueToken right)
        {
            // Both sides must be DecimalToken; a StringToken operand throws InvalidCastException.
            return (DecimalToken)left + (DecimalToken)right;
        }

        public OperatorType Type { get; private set; }

        public int Priority { get { return priority; } }
    }

    [Operator("-")]
    public class OperatorSub : OperatorToken, Token
    {
        private const int priority = 10;

        public OperatorSub()
            : base()
        {
            Type = OperatorType.Decimal;
        }

        public ValueToken Eval(ValueToken left, ValueToken right)
        {
            return (DecimalToken)left - (DecimalToken)right;
        }

        public OperatorType Type { get; private set; }

        public int Priority { get { return priority; } }
    }

    [Operator("*")]
    public class OperatorMult : OperatorToken, Token
    {
        private const int priority = 11;

        public OperatorMult()
            : base()
        {
            Type = OperatorType.Decimal;
        }

        public ValueToken Eval(ValueToken left, ValueToken right)
        {
            return (DecimalToken)left * (DecimalToken)right;
        }

        public OperatorType Type { get; private set; }

        public int Priority { get { return priority; } }
    }

    [Operator("/")]
    public class OperatorDiv : OperatorToken, Token
    {
        private const int priority = 11;

        public OperatorDiv()
            : base()
        {
            Type = OperatorType.Decimal;
        }

        public ValueToken Eval(ValueToken left, ValueToken right)
        {
            return (DecimalToken)left / (DecimalToken)right;
        }

        public OperatorType Type { get; private set; }

        public int Priority { get { return priority; } }
    }

    [Operator("<")]
    public class OperatorSmallerThan : OperatorToken, Token
    {
        private const int priority = 3;

        public OperatorSmallerThan()
            : base()
        {
            Type = OperatorType.Comparison;
        }

        public ValueToken Eval(ValueToken left, ValueToken right)
        {
            // This comparison and the other ordering comparisons unbox both sides as floats; a NaN
            // on either side makes each of them false.
            return new BoolToken((float)((DecimalToken)left).Value < ((float)((DecimalToken)right).Value));
        }

        public OperatorType Type { get; private set; }

        public int Priority { get { return priority; } }
    }

    [Operator("<=")]
    public class OperatorSmallerEQThan : OperatorToken, Token
    {
        private const int priority = 3;

        public OperatorSmallerEQThan()
            : base()
        {
            Type = OperatorType.Comparison;
        }

        public ValueToken Eval(ValueToken left, ValueToken right)
        {
            return new BoolToken((float)((DecimalToken)left).Value <= ((float)((DecimalToken)right).Value));
        }

        public OperatorType Type { get; private set; }

        public int Priority { get { return priority; } }
    }

    [Operator(">")]
    public class OperatorGreaterThan : OperatorToken, Token
    {
        private const int priority = 3;

        public OperatorGreaterThan()
            : base()
        {
            Type = OperatorType.Comparison;
        }

        public ValueToken Eval(ValueToken left, ValueToken right)
        {
            return new BoolToken((float)((DecimalToken)left).Value > ((float)((DecimalToken)right).Value));
        }

        public OperatorType Type { get; private set; }

        public int Priority { get { return priority; } }
    }

    [Operator(">=")]
    public class OperatorGreaterEQThan : OperatorToken, Token
    {
        private const int priority = 3;

        public OperatorGreaterEQThan()
            :base()
        {
            Type = OperatorType.Comparison;
        }

        public ValueToken Eval(ValueToken left, ValueToken right)
        {
            return new BoolToken((float)((DecimalToken)left).Value >= ((float)((DecimalToken)right).Value));
        }

        public OperatorType Type { get; private set; }

        public int Priority { get { return priority; } }
    }

    [Operator("==")]
    public class OperatorEQ : OperatorToken, Token
    {
        private const int priority = 3;

            public OperatorEQ()
                : base()
        {
                Type = OperatorType.Comparison;
        }

        /// <summary>
        /// These typed overloads are picked only when the static operand types match; calls through
        /// ValueToken reach the general Eval below.
        /// </summary>
        public ValueToken Eval(StringToken left, StringToken right)
        {
            return new BoolToken((string)left.Value == (string)right.Value);
        }

        public ValueToken Eval(DecimalToken left, DecimalToken right)
        {
            return new BoolToken((float)left.Value == (float)right.Value);
        }

        /// <summary>
        /// Dispatches on runtime type: two decimals compare by float equality and two strings by
        /// ordinal string equality. Any other pair, such as a string and a decimal or two bools,
        /// throws SequenceException.
        /// </summary>
        public ValueToken Eval(ValueToken left, ValueToken right)
        {
            if(left is DecimalToken && right is DecimalToken)
            {
                return new BoolToken((float)((DecimalToken)left).Value == (float)((DecimalToken)right).Value);
            }
            else
            {
                if(left is StringToken && right is StringToken)
                {
                    return new BoolToken((string)((StringToken)left).Value == (string)((StringToken)right).Value);
                }
            }

            throw new SequenceException("Do not support comparison between types " + left.GetType().ToString() + " and " + right.GetType().ToString());
        }
        
        public OperatorType Type { get; private set; }

        public int Priority { get { return priority; } }
    }

    [Operator("!=")]
    public class OperatorNEQ : OperatorToken, Token
    {
        private const int priority = 3;

        public OperatorNEQ()
            : base()
        {
            Type = OperatorType.Comparison;
        }

        public ValueToken Eval(ValueToken left, ValueToken right)
        {
            // Negates OperatorEQ's result, so it accepts and rejects exactly the same operand
            // pairs.
            return new BoolToken(!(bool)((BoolToken)new OperatorEQ().Eval(left, right)).Value);
        }

        public OperatorType Type { get; private set; }

        public int Priority { get { return priority; } }
    }

    [Operator("&&")]
    public class OperatorAnd : OperatorToken, Token
    {
        private const int priority = 2;

        public OperatorAnd()
            : base()
        {
            Type = OperatorType.Logical;
        }

        public ValueToken Eval(ValueToken left, ValueToken right)
        {
            // Uses non-short-circuit & because both values are already computed; both operands
            // must be BoolToken.
            return new BoolToken((bool)((BoolToken)left).Value & (bool)((BoolToken)right).Value);
        }

        public OperatorType Type { get; private set; }

        public int Priority { get { return priority; } }
    }

    [Operator("||")]
    public class OperatorOr : OperatorToken, Token
    {
        private const int priority = 1;

        public OperatorOr()
            : base()
        {
            Type = OperatorType.Logical;
        }

        public ValueToken Eval(ValueToken left, ValueToken right)
        {
            // Works like And but with |; both sides must be BoolToken.
            return new BoolToken((bool)((BoolToken)left).Value | (bool)((BoolToken)right).Value);
        }

        public OperatorType Type { get; private set; }

        public int Priority { get { return priority; } }
    }


}
