/*
 * Shares one debugging state per sequence file path through a static dictionary, counting
 * references so the entry is dropped when the last holder releases it. Each context records script
 * contexts with their instance names and a breakpoint list with one entry per block id. It relays
 * break, continue and step to subscribers as events. Each CreateContext call should be matched by
 * a RemoveRef call.
 */
using System.Linq;
using System.Collections.Generic;

namespace Ixtarex.Sequences
{
	public class SequenceDebugContext
	{
		public event ContextEventHandler ScriptContextAdded;
		public event ContextEventHandler ScriptContextRemoved;
		public event InstanceEventHandler BreakpointReached;
		public event System.EventHandler Continue;
		public event System.EventHandler Step;
		/// <summary>
		/// Keys are file paths: CreateContext adds entries, OnSequenceFileNameChanged rekeys them,
		/// and RemoveRef removes one when its count reaches zero.
		/// </summary>
		public static Dictionary<string, SequenceDebugContext> SequenceDebugContextDict = new Dictionary<string,SequenceDebugContext>();


		public static SequenceDebugContext CreateContext(string sequenceFilePath)
		{
			SequenceDebugContext context;
			if (SequenceDebugContextDict.ContainsKey(sequenceFilePath))
			{
				context = SequenceDebugContextDict[sequenceFilePath];
			}
			else
			{
				context = new SequenceDebugContext();
				SequenceDebugContextDict.Add(sequenceFilePath, context);
			}
			// Every call counts, the first included, so two callers asking for the same path share
			// one instance with a count of 2.
			context.AddRef();
			return context;
		}

		/// <summary>
		/// Moves the existing context to the new key so its breakpoints survive the rename; Add
		/// throws if newName is already a key.
		/// </summary>
		public static void OnSequenceFileNameChanged(string newName, string oldName)
		{
			if (!string.IsNullOrEmpty(oldName) && SequenceDebugContextDict.ContainsKey(oldName))
			{
				SequenceDebugContext context = SequenceDebugContextDict[oldName];
				SequenceDebugContextDict.Remove(oldName);
				SequenceDebugContextDict.Add(newName, context);
			}
		}
		public SequenceDebugContext()
		{
			ScriptContexts = new Dictionary<IScriptContext, string>();
			breakpointList = new List<Breakpoint>();
			refCount = 0;
			IsPaused = false;
		}

		private void AddRef()
		{
			refCount++;
		}

		public void RemoveRef()
		{
			refCount--;
			if (refCount == 0)
			{
				// Looks up its own key by scanning values, so a rename is followed; e.g. after two
				// CreateContext calls, the second RemoveRef removes the entry.
				SequenceDebugContextDict.Remove(SequenceDebugContextDict.FirstOrDefault(s => s.Value == this).Key);
			}
		}

		public void AddScriptContext(string instanceName, IScriptContext scriptContext)
		{
			ScriptContexts.Add(scriptContext, instanceName);
			OnAddScriptContext(scriptContext);
		}

		public void RemoveScriptContext(IScriptContext scriptContext)
		{
			ScriptContexts.Remove(scriptContext);
			OnRemoveScriptContext(scriptContext);
		}

		private void OnAddScriptContext(IScriptContext context)
		{
			if (ScriptContextAdded != null)
			{
				ScriptContextAdded(this, new ContextEventArg(context));
			}
		}

		private void OnRemoveScriptContext(IScriptContext context)
		{
			if (ScriptContextRemoved != null)
			{
				ScriptContextRemoved(this, new ContextEventArg(context));
			}
		}

		public void AddBreakpoint(Breakpoint breakpoint)
		{
			// For a block that already has a breakpoint, the condition and enabled flag are copied
			// onto the stored instance, whose setters raise Changed only for actual differences.
			Breakpoint bp = breakpointList.FirstOrDefault(b => b.BlockId == breakpoint.BlockId);
			if (bp == null)
			{
				breakpointList.Add(breakpoint);
			}
			else
			{
				bp.Condition = breakpoint.Condition;
				bp.Enabled = breakpoint.Enabled;
			}
		}

		public void RemoveBreakpoint(Breakpoint breakpoint)
		{
			Breakpoint bp = breakpointList.FirstOrDefault(b => b.BlockId == breakpoint.BlockId);
			if (bp != null)
			{
				breakpointList.Remove(bp);
			}
		}

		public void OnBreak(string instanceName, string blockId)
		{
			IsPaused = true;
			if (BreakpointReached != null)
			{
				BreakpointReached(this, new InstanceEventArgs(instanceName, blockId));
			}
		}

		public void OnContinue()
		{
			IsPaused = false;
			if (Continue != null)
			{
				Continue(this, System.EventArgs.Empty);
			}
		}

		public void OnStep()
		{
			if (Step != null)
			{
				Step(this, System.EventArgs.Empty);
			}
		}

		public bool IsPaused
		{
			get;
			private set;
		}

		public IEnumerable<Breakpoint> BreakpointList
		{
			get
			{
				return breakpointList;
			}
		}
		public Dictionary<IScriptContext, string> ScriptContexts
		{
			get;
			private set;
		}
		private List<Breakpoint> breakpointList;
		private int refCount;
	} // end of class SequenceDebugContext

	public class ContextEventArg : System.EventArgs
	{
		public ContextEventArg(IScriptContext context)
		{
			Context = context;
		}

		public IScriptContext Context
		{
			get;
			private set;
		}
	} // end of class ContextEventArg
}
