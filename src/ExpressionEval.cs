using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixtarex.Sequences
{
    /// <summary>
    /// Represents an exception that was generated when evaluating a mathematical expression.
    /// </summary>
    public class EvalException : Exception
    {
        /// <summary>
        /// The character/position that caused the exception
        /// </summary>
        public int Column { get; set; }

        /// <summary>
        /// Creates an exception with a certain message and position
        /// </summary>
        /// <param name="message">The message describing the error.</param>
        /// <param name="position">The character position from the error.</param>
        public EvalException(string message, int position)
            : base(message)
        {
            // Stored zero-based; Message adds one when it shows the column.
            Column = position;
        }

        /// <summary>
        /// Gets the message with details about the error, including the column where the error was found.
        /// </summary>
        public override string Message
        {
            get
            {
                // A position of 4 reads as "column 5", because the text is one-based while Column
                // stays zero-based.
                return string.Format("{0} (column {1})", base.Message, Column + 1);
            }
        }
    }

    public class SymbolEventArgs : EventArgs
    {
        public String Name { get; set; }
        public object Result { get; set; }
        public SymbolStatus Status { get; set; }
        public IScriptContext Context { get; set; }
    }

    public class FunctionEventArgs : EventArgs
    {
        public String Name { get; set; }
        public List<Object> Parameters { get; set; }
        /// <summary>
        /// Function results are carried as a float, while symbol results are plain objects.
        /// </summary>
        public float Result { get; set; }
        public FunctionStatus Status { get; set; }
    }
}
