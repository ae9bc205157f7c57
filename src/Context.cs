/*
 * Declares the handler signature for events that carry context event arguments.
 */
using Ixtarex.Util;

namespace Ixtarex.Sequences
{
    public delegate void ContextEventHandler(object sender, ContextEventArg e);
}
