/*
 * Models one port of a block that holds a list of links and moves values across them. GetValue
 * reads through the first link only. It asks a ValueBlock source directly, or otherwise reads a
 * sequence-scoped variable named by the link, then converts the result toward DataType. SetValue
 * writes to every link's target in the same two ways.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixtarex.Sequences
{
	public class Connection
	{
		private List<Link> links;

		public Connection(string name, Block block, ConnectionType type, Type dataType = null)
		{
			DataType = dataType;
			Name = name;
			Block = block;
			Type = type;
			links = new List<Link>();
		}

		public string Name
		{
			get;
			set;
		}

		public ConnectionType Type
		{
			get;
			private set;
		}

		public bool IsData
		{
			get
			{
				return Type == ConnectionType.Parameter ||
					Type == ConnectionType.Result;
			}
		}

		public void AddLink(Link link)
		{
			links.Add(link);
		}

		public void RemoveLink(Link link)
		{
			links.Remove(link);
		}

		public object GetValue(IScriptContext context)
		{
			if (Links.Count() == 0)
			{
				return null;
			}

			// Any links after the first are ignored when reading.
			Link link = Links.ElementAt(0);
			if (link != null)
			{
				object result = null;
				Block block = link.Source.Block;
				if (block is ValueBlock)
				{
					result = ((ValueBlock)block).Get(context);
				}
				else
				{
					result = context.GetVariable(link.VariableName, VariableContext.Sequence);
				}

				if (result != null)
				{
					// Conversion happens only for float, int, string and bool, using invariant
					// culture; e.g. a string "2.5" becomes 2.5f on a float connection. Any other
					// DataType, including null, returns the value unchanged, and a value Convert
					// cannot handle throws.
					if (DataType == typeof(float) && !(result is float))
					{
						result = (float)Convert.ToDouble(result, System.Globalization.CultureInfo.InvariantCulture);
					}
					else if (DataType == typeof(int) && !(result is int))
					{
						result = Convert.ToInt32(result, System.Globalization.CultureInfo.InvariantCulture);
					}
					else if (DataType == typeof(string) && !(result is string))
					{
						result = Convert.ToString(result, System.Globalization.CultureInfo.InvariantCulture);
					}
					else if (DataType == typeof(bool) && !(result is bool))
					{
						result = Convert.ToBoolean(result, System.Globalization.CultureInfo.InvariantCulture);
					}
					return result;
				}

			}
			return null;
		}

		public void SetValue(object value, IScriptContext context)
		{
			// Writes to every link, so one output can feed several targets; with no links nothing
			// happens.
			foreach (Link l in Links)
			{
				Block block = l.Target.Block;
				if (block is ValueBlock)
				{
					((ValueBlock)block).Set(context, value);
				}
				else
				{
					context.SetVariable(l.VariableName, value, VariableContext.Sequence);
				}
			}
		}

		public bool Connected
		{
			get
			{
				return Links.Any();
			}
		}

		public IEnumerable<Link> Links
		{
			get
			{
				return links;
			}
		}
		public Type DataType
		{
			get;
			set;
		}
		public Block Block
		{
			get;
			private set;
		}

	} // end of class Connection
}
