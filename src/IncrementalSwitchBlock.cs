/*
 * Action block that routes successive runs to numbered outputs in turn and then to a default
 * output. Count determines how many numbered outputs exist; setting it raises Changed, whose
 * handler reruns Init to rebuild the connection list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixtarex.Sequences
{
    [SequenceBlock("Incremental switch", "Action")]
    public class IncrementalSwitchBlock : ActionBlock
    {
        private int count;
        public event EventHandler<EventArgs> CountChanged;

        private Connection inConnection;
        private IEnumerable<Connection> outConnections;
        private int currentCount;

        public IncrementalSwitchBlock()
        {
            Text = "Incremental switch";

            inConnection = AddInput("in");

            outConnections = new List<Connection>();
            Count = 0;

            // Subscribing after Count = 0 means construction does not run Init; outputs exist only
            // after Init is called or Count changes.
            Changed += IncrementalSwitchBlock_Changed;

            currentCount = 0;
        }

        private void IncrementalSwitchBlock_Changed(object sender, EventArgs e)
        {
            Changed -= IncrementalSwitchBlock_Changed;
            Init();
            Changed += IncrementalSwitchBlock_Changed;
        }

        protected virtual void OnCountChanged()
        {
            if (CountChanged != null)
            {
                CountChanged(this, EventArgs.Empty);
            }
            OnChanged();
        }

        public override void Init()
        {
            base.Init();
            // Keeping InfoConnection and the input in the list preserves them, since
            // RefreshConnections replaces the whole list; a zero or negative Count yields only the
            // default output.
            List<Connection> connectionsList = new List<Connection>() { InfoConnection, inConnection };
            for (int i = 0; i < Count; i++)
            {
                connectionsList.Add(new Connection(i.ToString(), this, ConnectionType.Output));
            }
            connectionsList.Add(new Connection("default", this, ConnectionType.Output));

            RefreshConnections(connectionsList);

            outConnections = Connections.Where(c => c.Type == ConnectionType.Output);
        }

        public override void Init(IScriptContext context)
        {
        }

        public override RunResult Run(Connection input, IScriptContext context)
        {
            Connection nextConnection;
            // currentCount is never reset and Init(context) is empty, so with Count 2 runs go to
            // 0, 1, then default for every later run.
            if (currentCount < Count)
            {
                nextConnection = outConnections.ElementAt(currentCount);
            }
            else
            {
                nextConnection = outConnections.Last();
            }

            currentCount++;
            return new RunResult(nextConnection);
        }

        [BlockProperty]
        public int Count
        {
            get { return count; }
            set
            {
                count = value;
                OnCountChanged();
            }
        }
    }
}
