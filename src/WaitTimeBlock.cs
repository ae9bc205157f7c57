/*
 * Holds a sequence for a set time, continuing through out once the frame time accumulated in the
 * current fiber exceeds the time property.
 */
using System;

namespace Ixtarex.Sequences
{
    [SequenceBlock("Wait time", "Action")]
    public class WaitTimeBlock : ActionBlock
    {
        SequenceProperty<float> timeProperty;

        string timeElapsedVarName
        {
            get
            {
                // The block's id stops two wait blocks in the same fiber from sharing one counter.
                return "_waitBlock_timeElapsed" + SerialHints.Id;
            }
        }

        public Connection InConnection { get; private set; }
        public Connection OutConnection { get; private set; }

        public WaitTimeBlock() : base()
        {
            this.InConnection = AddInput("in");
            this.OutConnection = AddEventOutput("out");

            this.timeProperty = AddProperty<float>("time", true);

            this.Text = "Wait";
        }

        public override void Init()
        {
            base.Init();
        }

        public override RunResult Run(Connection input, IScriptContext context)
        {
            float timeElapsed = GetTimeElapsed(context);
            // Adds this frame's DeltaTime before comparing; with time 1.0 and steps of 0.5 the
            // total goes 0.5, then 1.0 (not yet greater), then 1.5, which fires.
            SetTimeElapsed(context, timeElapsed += context.DeltaTime);

            float time = timeProperty.Evaluate(context);


            if (timeElapsed > time)
            {
                // Resetting to zero makes the block wait the full time again the next time it is
                // entered in this fiber.
                SetTimeElapsed(context, 0);

                return new RunResult(this.OutConnection, true, false);
            }
            else
            {
                return RunResult.Pending;
            }
        }

        float GetTimeElapsed(IScriptContext context)
        {
            object v = context.GetVariable(timeElapsedVarName, VariableContext.Fiber);

            // On first use in a fiber there is no variable yet, so 0 is stored and then read back.
            if (v == null)
            {
                SetTimeElapsed(context, 0);
                v = GetTimeElapsed(context);
            }

            return (float)v;
        }

        void SetTimeElapsed(IScriptContext context, float timeElapsed)
        {
            context.SetVariable(timeElapsedVarName, timeElapsed, VariableContext.Fiber);
        }
    }
}
