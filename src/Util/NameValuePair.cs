/*
 * Pairs a name with a value, both set once through the constructor.
 */
namespace Ixtarex.Util
{
    public class NameValuePair<TName, TValue>
    {
        public NameValuePair(TName name, TValue value)
        {
            Name = name;
            Value = value;
        }

        public TName Name { get; private set; }
        public TValue Value { get; private set; }
    }
}
