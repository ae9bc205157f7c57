/*
 * Handler delegate and event arguments that pass an instance name and a block identifier, both
 * fixed at construction, to subscribers.
 */
namespace Ixtarex.Sequences
{
    public delegate void InstanceEventHandler(object sender, InstanceEventArgs e);

    public class InstanceEventArgs : System.EventArgs
    {
        public InstanceEventArgs(string instanceName, string blockId)
        {
            InstanceName = instanceName;
            BlockId = blockId;
        }

        public string InstanceName { get; private set; }
        public string BlockId { get; private set; }
    }
}
