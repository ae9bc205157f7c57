using System;

namespace Ixtarex.Sequences
{
    public delegate void LinkEventHandler(object sender, LinkEventArgs e);

    public class LinkEventArgs : EventArgs
    {
        public LinkEventArgs(Link link)
        {
            Link = link;
        }

        public Link Link { get; private set; }
    }

    /// <summary>
    /// Link from an output, event output or result connection to an input or parameter connection.
    /// </summary>
    public class Link
    {
        private Connection source;
        private Connection target;
        private string text;

        public Link(Connection source, Connection target)
        {
            this.source = source;
            this.target = target;
            // Each new link gets a unique name from a GUID in "N" format (32 hex digits, no
            // hyphens), for example "_link" followed by 32 hex characters. Links sharing a context
            // therefore do not overwrite each other's value.
            VariableName = "_link" + Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// Raised by the Source, Target and Text setters only. Priority and SerialHints change
        /// without notifying.
        /// </summary>
        protected virtual void OnChanged()
        {
            if (Changed != null)
            {
                Changed(this, EventArgs.Empty);
            }
        }

        public Connection Source
        {
            get { return source; }
            set
            {
                source = value;
                OnChanged();
            }
        }

        public Connection Target
        {
            get { return target; }
            set
            {
                target = value;
                OnChanged();
            }
        }

        /// <summary>
        /// Condition of the link (state machines).
        /// </summary>
        public string Text
        {
            get { return text; }
            set
            {
                text = value;
                OnChanged();
            }
        }

        public int Priority { get; set; }

        public SerialHints SerialHints { get; set; }

        /// <summary>
        /// Name of the context variable through which a value goes from source to target.
        /// </summary>
        public string VariableName { get; private set; }

        public event EventHandler Changed;
    }
}
