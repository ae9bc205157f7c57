/*
 * Supplies a fixed value through a single "get" result. Setting ConstantValue keeps the typed
 * string, turns it into the object that Get returns by calling processValue, and raises Changed.
 * The Changed handler then reruns Init so that Text shows the string again.
 */
namespace Ixtarex.Sequences

{
    using System;

    [SequenceBlock("Constant", "Value")]
    public class ConstantBlock : ValueBlock
    {
        public ConstantBlock()
        {
            AddResult("get");
            this.constantValue = "";
            Changed += ConstantBlock_Changed;
        }

        public override void Init()
        {
            base.Init();
            this.Text = this.ConstantValue;
        }

        public override object Get(IScriptContext context)
        {
            return this.constantValue;
        }

        public override Type DataType
        {
            get
            {
                // Reports the runtime type of whatever processValue produced, not string, so the
                // block advertises the type of its processed value.
                return this.constantValue.GetType();
            }
        }

        void ConstantBlock_Changed(object sender, EventArgs e)
        {
            // Unhooks itself while Init runs, so a Changed raised during Init cannot re-enter this
            // handler and recurse.
            Changed -= ConstantBlock_Changed;
            Init();
            Changed += ConstantBlock_Changed;
        }

        [BlockProperty()]
        public string ConstantValue
        {
            get
            {
                return this.constantValueStr;
            }
            set
            {
                this.constantValueStr = value;
                this.constantValue = this.processValue(value);
                this.OnChanged();
            }
        }

        private string constantValueStr;
        private object constantValue;

    }
}
