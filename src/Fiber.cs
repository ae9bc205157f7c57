/*
 * Lists the three FiberResult values: completed, pending and breakpoint.
 */
using System.Runtime.CompilerServices;

namespace Ixtarex.Sequences
{
    public enum FiberResult
    {
        Completed = 0,
		Pending = 1,
		Breakpoint = 2
    }    
	
}
