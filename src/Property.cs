/*
 * Handler delegate and event arguments reporting a property change as old and new string values,
 * both set in the constructor and read-only afterwards.
 */
namespace Ixtarex.Sequences
{
    public delegate void PropertyChangedEventHandler(object sender, PropertyChangedEventArgs e);

    public class PropertyChangedEventArgs : System.EventArgs
    {
        public PropertyChangedEventArgs(string oldValue, string newValue)
        {
            OldValue = oldValue;
            NewValue = newValue;
        }

        public string OldValue { get; private set; }
        public string NewValue { get; private set; }
    }
}
