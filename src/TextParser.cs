using System;
using System.Linq;

namespace Ixtarex.Sequences
{
	/// <summary>
	/// Forward cursor over a string; only Peek and MovePastWhitespace check the end.
	/// </summary>
	public class TextParser
	{
		string text;
		int seek;

		public TextParser(string text)
		{
			this.text = text;
			this.seek = 0;
		}

		/// <summary>
		/// Retrieves the next character, without moving the current position.
		/// </summary>
		/// <returns>The waiting character</returns>
		public Char Peek()
		{
			// Returns '\0' once past the end.
			if(EndOfText)
				return '\0';
			return text[seek];
		}
		
		/// <summary>
		/// Moves the seek to the next valid (not a white space) position.
		/// </summary>
		public void MovePastWhitespace()
		{
			while(!EndOfText && Char.IsWhiteSpace(text[seek]))
				seek++;
		}
		
		/// <summary>
		/// Moves one character ahead.
		/// </summary>
		public void MoveAhead()
		{
			// No bounds check; EndOfText and Peek tolerate positions past the end.
			seek++;
		}
		
		/// <summary>
		/// Reads an operator from current position to the end of this operator.
		/// </summary>
		/// <returns>The full operator.</returns>
		public string ReadOperator()
		{
			string op = "";
			// Requires seek within the text, else IndexOutOfRangeException.
			while(	!Char.IsLetterOrDigit(text[seek]) &&
			      !Char.IsWhiteSpace(text[seek]) 
			      )
			{
				op += text[seek];
				seek++;
				if(EndOfText)
					break;
			}

            // Leaves seek on the operator's last character. For "a<=b" starting at '<' it returns
            // "<=" with seek on '=', so the next MoveAhead reaches 'b'. Starting on a letter
            // returns "" and moves seek back one.
            seek--;
            return op;
        }

		/// <summary>
		/// Extracts the text between <paramref name="start"/>
		/// and <paramref name="end"/>.
		/// </summary>
		/// <param name="start">Start position</param>
		/// <param name="end">End position</param>
		/// <returns>The extracted text</returns>
		public string Extract(int start, int end)
		{
			// End is exclusive: Extract(2, 5) on "abcdefg" gives "cde".
			return text.Substring(start, end - start);
		}
		
		/// <summary>
		/// True if there is no more text.
		/// </summary>
		public bool EndOfText
		{
			get{ return seek >= text.Length; }
		}
		
		/// <summary>
		/// Position of the seek.
		/// </summary>
		public int Position
		{
			get{ return seek; }
		}
	}
}
