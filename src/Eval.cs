using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixtarex.Sequences
{
	/// <summary>
	/// Infix evaluator. TokenizeExpression converts infix to postfix with an operator stack, and
	/// ExecuteTokens evaluates the postfix list. Function calls are resolved while tokenizing and
	/// symbols while executing, so a token list can be reused with different contexts.
	/// </summary>
	public class Eval
	{
		protected enum State
		{
			None,
			Operand,
			Operator,
			UnaryOperator
		}

		public delegate void ProcessSymbolHandler(object sender, SymbolEventArgs e);
		public delegate void ProcessFunctionHandler(object sender, FunctionEventArgs e);

		public event ProcessSymbolHandler ProcessSymbol;
		public event ProcessFunctionHandler ProcessFunction;

		protected string ErrInvalidOperand = "Invalid operand";
		protected string ErrOperandExpected = "Operand expected";
		protected string ErrOperatorExpected = "Operator expected";
		protected string ErrUnmatchedClosingParen = "Closing parenthesis without matching open parenthesis";
		protected string ErrMultipleDecimalPoints = "Operand contains multiple decimal points";
		protected string ErrUnexpectedCharacter = "Unexpected character encountered \"{0}\"";
		protected string ErrUndefinedSymbol = "Undefined symbol \"{0}\"";
		protected string ErrUndefinedFunction = "Undefined function \"{0}\"";
		protected string ErrClosingParenExpected = "Closing parenthesis expected";
		protected string ErrWrongParamCount = "Wrong number of function parameters";
		protected string ErrLogicalWithNumerical = "Cannot mixt logical operator and numerical operator";
		protected string ErrNoneBooleanValue = "Logical expression has none boolean value";

		/// <summary>
		/// Evaluates the specified statement.
		/// </summary>
		/// <param name="expression">Statement composed of numbers, operands, and operators</param>
		/// <param name="context">Sequence context reference</param>
		/// <returns>Result of evaluating statement</returns>
		public object Execute(string expression, IScriptContext context)
		{
			return ExecuteTokens(TokenizeExpression(expression), context);
		}

		/// <summary>
		/// Tokenize the expression in to a list of tokens.
		/// Token is basic unit of the expression, e.g."(a+b)*(10+c)" will generate tokens "(", "a", "+", "b", ")", "*", "(", "10", "+", "c", ")"
		/// </summary>
		/// <returns>List of tokens ready to be evaluated</returns>
		/// <param name="expression">Statement composed of numbers, operands, and operators</param>
		public List<Token> TokenizeExpression(string expression)
		{
			//--**Create list to hold token and a Stack used to help with operator precedence **--
			List<Token> tokenList = new List<Token>();
			// Holds pending operators and "(" markers until their precedence or closing
			// parenthesis lets them move to the output.
			Stack<Token> stack = new Stack<Token>();

			State state = State.None; //--**The state of the tokenizer **--
			int parenCount = 0; //--**To match amount of opening and closing brackets when parsing parameters for functions **--

			//--**Loop through all characters in input **--
			Token token;
			TextParser parser = new TextParser(expression);
			while (!parser.EndOfText)
			{
				//--**Ignore whitespace **--
				if (Char.IsWhiteSpace(parser.Peek()))
				{
					//--**Goto the next character **--
					parser.MoveAhead();

					//--**Jump past all of the characters we just evaluated **--
					continue;
				}

				//--**Check for parenthesis **--
				if (parser.Peek() == '(')
				{
					//--**Validate state **--
					if (state == State.Operand)
					{
						// "(" directly after an operand, as in "2(" or ")(", is rejected; a symbol
						// followed by "(" is handled as a function call instead.
						throw new EvalException(ErrOperatorExpected, parser.Position);
					}

					//--**Update state **--
					if (state == State.UnaryOperator)
					{
						// Switching to Operator allows a unary operator inside the parentheses:
						// "-(-a)" is accepted, while "--a" is rejected.
						state = State.Operator;
					}

					//--**Push open param onto the stack **--
					stack.Push(new GenericToken(parser.Peek().ToString()));

					//--**Increment the total number of open parenthesis we've encountered **--
					parenCount++;
				}
				else if (parser.Peek() == ')')
				{
					//--**Validate state **--
					if (state != State.Operand)
					{
						throw new EvalException(ErrOperandExpected, parser.Position);
					}

					//--**Validate that there are open parenthesis that match **--
					if (parenCount == 0)
					{
						throw new EvalException(ErrUnmatchedClosingParen, parser.Position);
					}

					//--**Pop them all off the stack until we hit the first open parenthesis **--
					token = stack.Pop();
					// The matching "(" is popped and discarded; only operators reach the output.
					while (!(token is GenericToken) || ((GenericToken)token).Name != "(")
					{
						tokenList.Add(token);
						token = stack.Pop();
					}

					//--**Decrease total number of open parenthesis we're aware of **--
					parenCount--;
				}
				else if ("+-*/!=&|<>".Contains(parser.Peek()))
				{
					// After an operand, the character starts a binary operator; anywhere else it
					// is unary.
					if (state == State.Operand)
					{
						//--**Strip out the operator **--
						string strToken = parser.ReadOperator();

						//**Find the token associated **--
						Token operatorToken = TokenFactory.FromName(strToken).CreateToken();
						int newPriority = ((OperatorToken)operatorToken).Priority;

						//--**Pop any operators with a Priority greater than or equal to what we just encountered.  This
						//--**handles proper operator precedence **--
						while (stack.Count > 0 && !(stack.Peek() is GenericToken) && ((OperatorToken)stack.Peek()).Priority >= newPriority)
						{
							// Popping equal priorities as well gives left associativity: "a-b-c"
							// becomes "a b - c -".
							tokenList.Add(stack.Pop());
						}

						if (((OperatorToken)operatorToken).Type == OperatorType.Logical)
						{
							// Only the last token already moved to the output is checked, so a
							// numeric operator still on the stack is not caught here.
							Token lastToken = tokenList.ElementAtOrDefault(tokenList.Count - 1);
							if (lastToken is OperatorToken && ((OperatorToken)lastToken).Type == OperatorType.Decimal)
							{
								throw new EvalException(ErrLogicalWithNumerical, parser.Position);

							}
						}

						stack.Push(operatorToken);
						state = State.Operator;
					}
					else
					{
						//--**Unary operator cannot be after an operator **--
						if (state == State.UnaryOperator)
						{
							// Two unary operators in a row, such as "--a" or "-!a", are rejected.
							throw new EvalException(ErrOperandExpected, parser.Position);
						}

						if (parser.Peek() == '-')
						{
							stack.Push(new OperatorUnaryMinus());
							state = State.UnaryOperator;
						}
						else if (parser.Peek() == '+')
						{
							//--**unary '+' is ignored **--
							state = State.UnaryOperator;
						}
						else if (parser.Peek() == '!')
						{
							stack.Push(new OperatorUnaryNot());
							state = State.UnaryOperator;
						}
						else
						{
							// Binary-only operators such as "*" or "&" cannot start an operand.
							throw new EvalException(ErrOperandExpected, parser.Position);
						}
					}
				}
				else if (Char.IsDigit(parser.Peek())) //--**Check for a digit **--
				{
					//--**Validate state **--
					if (state == State.Operand)
					{
						throw new EvalException(ErrOperatorExpected, parser.Position);
					}

					//--**Well Try to parse it all out **--
					token = ParseNumberToken(parser);

					//--**Add the token to the output **--
					tokenList.Add(token);
					state = State.Operand;
					// The number parser has already advanced past the number, so the MoveAhead at
					// the bottom is skipped.
					continue;
				}
				else //--**Otherwise must be a variable name **--
				{
					//--**Validate state **--
					if (state == State.Operand)
					{
						throw new EvalException(ErrOperatorExpected, parser.Position);
					}

					//--**First char must be a letter **--
					if (!Char.IsLetter(parser.Peek()))
					{
						// A symbol may start with a letter or an underscore, never with a digit or
						// ".".
						if (parser.Peek() != '_')
						{
							string str = string.Format(ErrUnexpectedCharacter, parser.Peek());
							throw new EvalException(str, parser.Position);
						}
					}

					//--**Try to parse it all out **--
					int symbolPos = parser.Position;
					token = ParseSymbolToken(parser);

					// Whitespace is allowed between a function name and its "(", as in "max (a,
					// b)".
					parser.MovePastWhitespace();

					//--**A symbol followed by an open parenthesis is a function call **--
					if (parser.Peek() == '(')
					{
						// The call is evaluated now and folded into a constant, so its result is
						// fixed when the expression is tokenized and is always a float.
						token = new DecimalToken(EvaluateFunction(parser, ((VariableToken)token).Name, symbolPos));
					}

					//--**Add the token to the output list **--
					tokenList.Add(token);
					state = State.Operand;
					// The parser has already moved past the symbol, and for a call past its ")".
					continue;
				}

				//--**Goto the next character **--
				parser.MoveAhead();
			}

			//--**Check to make sure we didn't end on an operator or unary **--
			if (state == State.Operator || state == State.UnaryOperator)
			{
				throw new EvalException(ErrOperandExpected, parser.Position);
			}

			//--**Make sure all the open parenthesis have been matched **--
			if (parenCount > 0)
			{
				throw new EvalException(ErrClosingParenExpected, parser.Position);
			}

			//--**Pop anything left in the Stack onto output **--
			while (stack.Count > 0)
			{
				// No "(" can remain here because parenCount was checked above.
				tokenList.Add(stack.Pop());
			}

			return tokenList;

		}

		protected Token ParseNumberToken(TextParser parser)
		{
			bool decimalFound = false;
			int startPos = parser.Position;

			// A number always starts with a digit; "1.2.3" is rejected at the second point, while
			// "5." is accepted.
			while (Char.IsDigit(parser.Peek()) || parser.Peek() == '.')
			{
				if (parser.Peek() == '.')
				{
					if (decimalFound)
					{
						throw new EvalException(ErrMultipleDecimalPoints, parser.Position);
					}
					decimalFound = true;
				}
				parser.MoveAhead();
			}

			// Parsed with the invariant culture, so "." is the separator in every locale; the
			// value is narrowed to float, so 0.1 is not stored exactly.
			string value = parser.Extract(startPos, parser.Position);
			if (value == ".")
			{
				throw new EvalException(ErrInvalidOperand, parser.Position - 1);
			}

			//--**Create new decimal token**--
			Token token = new DecimalToken((float)Double.Parse(value, System.Globalization.CultureInfo.InvariantCulture));

			return token;
		}

		protected Token ParseSymbolToken(TextParser parser)
		{
			int startPos = parser.Position;

			// "." and ":" are part of a symbol, so "obj.speed" is one symbol and not an operation.
			while (Char.IsLetterOrDigit(parser.Peek()) || parser.Peek() == '_' || parser.Peek() == '.' || parser.Peek() == ':')
			{
				parser.MoveAhead();
			}
			Token token = new VariableToken(parser.Extract(startPos, parser.Position));

			return token;
		}

		protected float EvaluateFunction(TextParser parser, string name, int pos)
		{
			float result = 0.0f;
			// Consumes everything up to and including the closing ")".
			List<object> parameters = ParseParameters(parser);
			FunctionStatus functionStatus = FunctionStatus.UndefinedFunction;
			if (ProcessFunction != null)
			{
				FunctionEventArgs args = new FunctionEventArgs();
				args.Name = name;
				args.Parameters = parameters;
				args.Result = result;
				// Status starts as OK, so a handler must set UndefinedFunction to reject a name;
				// with no subscriber every call is undefined, and with several the last write
				// wins.
				args.Status = FunctionStatus.OK;
				ProcessFunction(this, args);
				result = args.Result;
				functionStatus = args.Status;
			}
			if (functionStatus == FunctionStatus.UndefinedFunction)
			{
				throw new EvalException(String.Format(ErrUndefinedFunction, name), pos);
			}
			else if (functionStatus == FunctionStatus.WrongParameterCount)
			{
				throw new EvalException(ErrWrongParamCount, pos);
			}
			return result;
		}

		protected List<object> ParseParameters(TextParser parser)
		{
			// Skips the "(" that the caller stopped at.
			parser.MoveAhead();
			List<object> paramList = new List<object>();
			parser.MovePastWhitespace();
			if (parser.Peek() != ')')
			{
				int paramStart = parser.Position;
				// Starts at 1 for the call's own "(", so commas inside nested calls such as
				// "max(a, min(b, c))" do not split parameters.
				int parenCount = 1;
				while (!parser.EndOfText)
				{
					// make sure comma is at the top-level of this parameter
					if (parser.Peek() == ',' && parenCount == 1)
					{
						paramList.Add(EvaluateParameter(parser, paramStart));
						// The next parameter starts just after the comma.
						paramStart = parser.Position + 1;
					}
					// make sure paren is at the top-level and then the function is complete
					if (parser.Peek() == ')')
					{
						parenCount--;
						if (parenCount == 0)
						{
							paramList.Add(EvaluateParameter(parser, paramStart));
							break;
						}
					}
					// increment paren count as needed
					if (parser.Peek() == '(')
					{
						parenCount++;
					}
					parser.MoveAhead();
				}
			}
			// Also reached when the text ends before the call is closed; "f()" gives an empty
			// list.
			if (parser.Peek() != ')')
			{
				throw new EvalException(ErrClosingParenExpected, parser.Position);
			}
			parser.MoveAhead();
			return paramList;
		}

		protected object EvaluateParameter(TextParser parser, int paramStart)
		{
			try
			{
				string paramString = parser.Extract(paramStart, parser.Position);
				// Each parameter is evaluated as a complete expression with a null context, so
				// symbol handlers see a null Context for function arguments.
				return Execute(paramString, null);
			}
			catch (EvalException eex)
			{
				//--**The column number is wrong, need to adjust it by the offset of the current substring being processed **--
				eex.Column += paramStart;

				throw eex;
			}
		}

		protected object EvaluateSymbol(string name, int pos, IScriptContext context)
		{
			object result = null;
			SymbolStatus symbolStatus = SymbolStatus.UndefinedSymbol;
			if (ProcessSymbol != null)
			{
				SymbolEventArgs args = new SymbolEventArgs();
				args.Context = context;
				args.Name = name;
				args.Result = result;
				// Same contract as for functions: a handler must set UndefinedSymbol to reject a
				// name.
				args.Status = SymbolStatus.OK;
				ProcessSymbol(this, args);
				result = args.Result;
				symbolStatus = args.Status;
			}
			if (symbolStatus == SymbolStatus.UndefinedSymbol)
			{
				throw new EvalException(String.Format(ErrUndefinedSymbol, name), pos);
			}
			return result;
		}

		public object ExecuteTokens(List<Token> tokens, IScriptContext context)
		{
			Stack<Token> stack = new Stack<Token>();
			Token rightOperand = null;
			Token leftOperand = null;
			foreach (Token token in tokens)
			{
				if (token is OperatorToken)
				{
					//--**Pop the operators and operands off the stack **--
					OperatorToken theOperator = token as OperatorToken;
					// Unary operators take a single operand, which is passed as the left one with
					// a null right.
					if (theOperator.Type == OperatorType.UnaryDecimal)
					{
						rightOperand = null;
					}
					else
					{
						// The right operand is popped first because postfix pushes the left
						// operand before the right.
						rightOperand = stack.Pop();
					}
					leftOperand = stack.Pop();

					//--**Evaluate the 2 operands using the operator and push result onto the stack **--
					stack.Push(theOperator.Eval((ValueToken)leftOperand, (ValueToken)rightOperand));
				}
				else if (token is VariableToken)
				{
					// Token positions are not kept, so errors from symbols report column 0.
					object value = EvaluateSymbol(((VariableToken)token).Name, 0, context);
					if (value is float)
					{
						leftOperand = new DecimalToken((float)value);
					}
					else if (value is int)
					{
						leftOperand = new DecimalToken((int)value);
					}
					else if (value is bool)
					{
						leftOperand = new BoolToken((bool)value);
					}
					else if (value is string)
					{
						leftOperand = new StringToken((string)value);
					}
					else
					{
						// Any other result type, including null, is rejected here.
						throw new Exception("Unsupported type");
					}
					stack.Push(leftOperand);
				}
				else
				{
					//--**value save to stack **--
					stack.Push(token);
				}
			}

			//--**Last item on the stack should be the result **--
			ValueToken result = (ValueToken)stack.Pop();
			// For an empty expression the tokenizer returns no tokens and the Pop above throws
			// InvalidOperationException.
			return result.Value;
		}
	} // end of class Eval
}
