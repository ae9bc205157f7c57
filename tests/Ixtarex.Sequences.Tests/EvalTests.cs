/*
 * Tests Eval, the expression evaluator. Symbols are resolved by the ProcessSymbol handler and
 * functions by ProcessFunction. Numeric results come back as float. An expression becomes postfix
 * tokens before it runs. Logical operators combine comparisons but not arithmetic, and malformed
 * input throws EvalException with a column counted from 1.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Ixtarex.Sequences.Tests
{
    public class EvalTests
    {
        private static Eval WithSymbols(Dictionary<string, object> symbols)
        {
            Eval eval = new Eval();
            // Symbols missing from the dictionary throw KeyNotFoundException here. Without any
            // handler, as in the malformed-expression tests, Eval reports "Undefined symbol"
            // instead.
            eval.ProcessSymbol += (s, e) => e.Result = symbols[e.Name];
            return eval;
        }

        /// <summary>
        /// "Door:Width" shows that a symbol name can contain a colon.
        /// </summary>
        private static readonly Dictionary<string, object> Symbols = new Dictionary<string, object>
        {
            { "a", 3 }, { "b", true }, { "f", 0.5f }, { "s", "door" }, { "t", "door" }, { "Door:Width", 4 }
        };

        [Fact]
        public void ExecutesArithmeticWithPrecedenceParenthesesAndSymbols()
        {
            Eval eval = WithSymbols(Symbols);

            // Integer operands still give a float: 2 + 3 * 4 is 14f.
            Assert.Equal(14f, eval.Execute("2 + 3 * 4", null));
            Assert.Equal(20f, eval.Execute("(2 + 3) * 4", null));
            Assert.Equal(0.5f, eval.Execute("a / 2 - 1", null));
            // -3 + 4 * 0.5 is -1.
            Assert.Equal(-1f, eval.Execute("-a + Door:Width * f", null));
            Assert.Equal(false, eval.Execute("!b", null));
            Assert.Equal(true, eval.Execute("s == t", null));
            Assert.Equal(false, eval.Execute("s != t", null));
            Assert.Equal(true, eval.Execute("a != 2", null));
        }

        [Fact]
        public void TokenizesIntoPostfixAndExecutesTheTokens()
        {
            Eval eval = WithSymbols(Symbols);

            List<Token> tokens = eval.TokenizeExpression("a + 2 * a");

            // Postfix order for "a + 2 * a" is a 2 a * +. With a = 3, that is 3 + 6, which is 9.
            Assert.Equal(new[] { "VariableToken", "DecimalToken", "VariableToken", "OperatorMult", "OperatorAdd" }, tokens.Select(t => t.GetType().Name));
            Assert.Equal(9f, eval.ExecuteTokens(tokens, null));
        }

        [Fact]
        public void LogicalOperatorsFollowComparisonsButNotArithmetic()
        {
            Eval eval = WithSymbols(Symbols);

            Assert.Equal(true, eval.Execute("a > 1 && b", null));
            Assert.Equal(true, eval.Execute("b && a > 1", null));
            Assert.Equal(true, eval.Execute("a > 1 || a < 0", null));
            Assert.Equal(true, eval.Execute("(a > 1) && b", null));
            Assert.Equal(true, eval.Execute("!b || b", null));
            // With a = 3, both comparisons are false, so the result is false.
            Assert.Equal(false, eval.Execute("a <= 1 || a >= 4 && b", null));

            EvalException exception = Assert.Throws<EvalException>(() => eval.Execute("a + 1 && b", null));
            // An arithmetic result used as an operand of && is refused.
            Assert.Equal("Cannot mixt logical operator and numerical operator (column 8)", exception.Message);
        }

        [Fact]
        public void FunctionCallsAreAnsweredByProcessFunction()
        {
            Eval eval = WithSymbols(Symbols);
            eval.ProcessFunction += (s, e) =>
            {
                if (e.Parameters.Count != 2)
                {
                    e.Status = FunctionStatus.WrongParameterCount;
                    return;
                }
                // Parameters arrive already evaluated as float, so these casts hold. Setting
                // Status instead of Result makes Eval throw.
                e.Result = (float)e.Parameters[0] * (float)e.Parameters[1];
            };

            // mul(3 + 1, 2) is 8, times 2 is 16, plus 1 is 17. A parenthesised argument is
            // accepted.
            Assert.Equal(17f, eval.Execute("1 + mul(a + 1, (2)) * 2", null));
            Assert.Equal(true, eval.Execute("mul (2, 3) > a", null));
            // Whitespace, including a tab, may come between the function name and its parenthesis.
            Assert.Equal(6f, eval.Execute("mul\t(2, 3)", null));
            // The column points at the start of the function name.
            Assert.Equal("Wrong number of function parameters (column 5)", Assert.Throws<EvalException>(() => eval.Execute("a + mul(1)", null)).Message);
        }

        [Theory]
        [InlineData("1 +", "Operand expected (column 4)")]
        [InlineData("(1 + 2", "Closing parenthesis expected (column 7)")]
        [InlineData("1 + 2)", "Closing parenthesis without matching open parenthesis (column 6)")]
        [InlineData("1.2.3", "Operand contains multiple decimal points (column 4)")]
        [InlineData("1 2", "Operator expected (column 3)")]
        [InlineData("2 (", "Operator expected (column 3)")]
        [InlineData("# 1", "Unexpected character encountered \"#\" (column 1)")]
        [InlineData("- * 2", "Operand expected (column 3)")]
        [InlineData("x + 1", "Undefined symbol \"x\" (column 1)")]
        [InlineData("1 + half(2)", "Undefined function \"half\" (column 5)")]
        public void MalformedExpressionsThrowEvalExceptionWithTheColumn(string expression, string message)
        {
            // A bare Eval has no handlers, so any symbol or function is undefined.
            Assert.Equal(message, Assert.Throws<EvalException>(() => new Eval().Execute(expression, null)).Message);
        }
    }
}
