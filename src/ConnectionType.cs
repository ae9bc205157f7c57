/*
 * Defines the kinds of connection a block can expose, plus the handler delegate and event
 * arguments used to pass one connection to subscribers.
 */
namespace Ixtarex.Sequences
{
    public enum ConnectionType
    {
        Input = 0,
        Output = 1,
        EventOutput = 2,
        Parameter = 3,
        Info = 4,
        Result = 5,
    }

    public delegate void ConnectionEventHandler(object sender, ConnectionEventArgs e);

    public class ConnectionEventArgs : System.EventArgs
    {
        public ConnectionEventArgs(Connection connection)
        {
            Connection = connection;
        }

        public Connection Connection { get; private set; }
    }
}
