/*
 * Carries what an event trigger reports to its handlers: an output connection, a time connection
 * and a dictionary of values keyed by connection. The constructor stores the given dictionary
 * reference as is, so later changes to that dictionary show through Results.
 */
using System.Collections.Generic;

namespace Ixtarex.Sequences
{
	public delegate void EventTriggeredEventHandler(object sender, EventTriggeredEventArgs e);

    public class EventTriggeredEventArgs : System.EventArgs
    {
        public EventTriggeredEventArgs(Connection outConnection, Connection timeConnection, Dictionary<Connection, object> results)
        {
            OutConnection = outConnection;
            TimeConnection = timeConnection;
            Results = results;
        }

        public Connection OutConnection { get; private set; }
        public Connection TimeConnection { get; private set; }
        public Dictionary<Connection, object> Results { get; private set; }
    }
}
