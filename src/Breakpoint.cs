/*
 * Holds a breakpoint for one block. BlockId is fixed when it is built, a new breakpoint starts
 * enabled with an empty condition, and the Enabled and Condition setters raise Changed only when
 * the new value differs from the stored one.
 */
using System;
namespace Ixtarex.Sequences
{
	public class Breakpoint
	{
		public event EventHandler Changed;

		private bool enabled;
		private string condition;
		public Breakpoint(string blockId)
		{
			BlockId = blockId;
			enabled = true;
			condition = "";
		}

		/// <summary>
		/// Equal when block id, enabled flag and condition all match, with strings compared by
		/// value; a null argument throws on the first property access.
		/// </summary>
		public bool Compare(Breakpoint breakpoint)
		{
			return breakpoint.BlockId == BlockId && 
				breakpoint.Enabled == Enabled && 
				breakpoint.Condition == Condition;
		}

		protected virtual void OnChanged()
		{
			if (Changed != null)
			{
				Changed(this, EventArgs.Empty);
			}
		}
		public string BlockId
		{
			get;
			private set;
		}
		public bool Enabled
		{
			get
			{
				return enabled;
			}
			set
			{
				if (value != enabled)
				{
					enabled = value;
					OnChanged();
				}
			}
		}
		public string Condition
		{
			get
			{
				return condition;
			}
			set
			{
				if (value != condition)
				{
					condition = value;
					OnChanged();
				}
			}
		}
	} // end of class Breakpoint
}
