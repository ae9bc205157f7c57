/*
 * Evaluates an expression string at run time and writes the value to its result connection.
 * Setting ExpressionString calls OnChanged, and the Changed handler re-runs Init(), which
 * tokenizes the string once and adds one parameter connection per variable token. During Run the
 * cached tokens are executed, and each variable symbol is resolved by reading the connection with
 * the same name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Ixtarex.Sequences
{
    [SequenceBlock("Expression", "Action")]
    public class ExpressionBlock:ActionBlock
    {
        string expressionString;

        public event EventHandler<EventArgs> ExpressionChanged = delegate {};

        Connection resultConnection, inConnection, outConnection;

        Eval expressionResolver;
        List<Token> tokenizedExpression;

        [BlockProperty()]
        public string ExpressionString
        {
            get { return expressionString; }
            set
            {
                expressionString = value;
                OnExpressionChanged();
            }
        }

        public Connection InConnection { get { return inConnection; } }
        public Connection OutConnection { get { return outConnection; } }
        public Connection ResultConnection { get { return resultConnection; } }

        public ExpressionBlock()
            : base()
        {
            this.inConnection = AddInput("in");

            this.outConnection = AddOutput("out");

            this.resultConnection = AddResult("result", null);

            this.expressionResolver = new Eval();
            this.expressionResolver.ProcessSymbol += new Eval.ProcessSymbolHandler(expressionResolver_ProcessSymbol);


            this.Changed += new EventHandler(ExpressionBlock_Changed);
        }

        public override void Init()
        {
            base.Init();
            this.Text = ExpressionString;

            // Text is set before this check, so a null expression leaves null text, no tokens and
            // the previous connections unchanged.
            if (this.ExpressionString == null)
            {
                return;
            }

            tokenizedExpression = expressionResolver.TokenizeExpression(ExpressionString);

            List<Connection> refreshedConnections = new List<Connection>() { this.InfoConnection, inConnection, outConnection, resultConnection };

            foreach (Token t in tokenizedExpression)
            {
                if (t is VariableToken)
                {
                    VariableToken varT = t as VariableToken;
                    // Each variable token becomes an untyped Parameter connection named after it,
                    // so variables x and y add connections x and y beside the four fixed ones.
                    refreshedConnections.Add(new Connection(varT.Name, this, ConnectionType.Parameter, null));
                }
            }

            this.RefreshConnections(refreshedConnections);
        }

        public override void Init(IScriptContext context)
        {
            base.Init(context);
        }

        /// <summary>
        /// Renames a variable without rebuilding: Changed is detached so the ExpressionString
        /// setter doesn't re-run Init(), and the existing connection and cached tokens are renamed
        /// in place. paramName must name an existing connection, and the expression must already be
        /// tokenized.
        /// </summary>
        public void RenameParam(string paramName, string newParamName)
        {
            this.Changed -= ExpressionBlock_Changed;
            // The lookarounds reject matches next to a word character, '.' or ':'; renaming a to
            // speed turns "a + ab + obj.a" into "speed + ab + obj.a".
            this.ExpressionString = Regex.Replace(this.ExpressionString, @"(?<![\w.:])" + Regex.Escape(paramName) + @"(?![\w.:])", newParamName);

            Connection c = this.Connections.FirstOrDefault(delegate(Connection c1) { return c1.Name == paramName; });
            c.Name = newParamName;

            foreach (Token t in tokenizedExpression)
            {
                if (t is VariableToken)
                {
                    VariableToken varT = t as VariableToken;
                    if (varT.Name == paramName)
                    {
                        varT.Name = newParamName;
                    }
                }
            }

            this.Changed += new EventHandler(ExpressionBlock_Changed);
        }

        void ExpressionBlock_Changed(object sender, EventArgs e)
        {
            this.Changed -= ExpressionBlock_Changed;
            Init();
            this.Changed += new EventHandler(ExpressionBlock_Changed);
        }

        protected virtual void OnExpressionChanged()
        {
            ExpressionChanged(this, EventArgs.Empty);
            OnChanged();
        }

        void expressionResolver_ProcessSymbol(object sender, SymbolEventArgs e)
        {
            // Every symbol is reported as resolved; a name with no matching connection evaluates
            // to null.
            e.Status = SymbolStatus.OK;

            object o = null;

            Connection c = this.Connections.FirstOrDefault(delegate(Connection c1) { return c1.Name == e.Name; });

            if (c != null)
            {
                o = c.GetValue(e.Context);
            }

            e.Result = o;
        }

        public override RunResult Run(Connection input, IScriptContext context)
        {
            // Uses the tokens cached by Init(), so Init() must have run on a non-null expression
            // first; the run always continues through out.
            object r = expressionResolver.ExecuteTokens(tokenizedExpression, context);
            resultConnection.SetValue(r, context);

            return new RunResult(outConnection, true, false);
        }

        public Connection FindParameter(string name)
        {
            return this.Connections.FirstOrDefault(delegate(Connection c) { return c.Name == name; });
        }
    }
}
