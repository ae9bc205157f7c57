/*
 * Runs a sequence file against one guard. The Guard is wrapped in a GameObject inside a
 * SequenceComponent, a "limit" variable is set, and the file named by the sole argument is loaded
 * and started. Ten half-second updates follow, each printing the component's state.
 */
using System;
using Ixtarex.Engine;
using Ixtarex.Sequences;

namespace Ixtarex.Example
{
    /// <summary>
    /// The guard's own component, which the sequence reads, calls and listens to.
    /// </summary>
    public class Guard
    {
        public int Noise { get; set; }

        public event EventHandler Heard;

        [Scriptable]
        public void Listen(int loudness)
        {
            Console.WriteLine("  Guard.Listen({0})", loudness);
            Noise = loudness;
            // Noise is updated for any loudness, but Heard fires only for values above zero and
            // only when a handler is attached.
            if (loudness > 0 && Heard != null) Heard(this, EventArgs.Empty);
        }
    }

    public class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.WriteLine("Usage: Ixtarex.Example <sequence file>");
                return 1;
            }

            SequenceComponent component = new SequenceComponent(new GameObject("Guard", new Guard()));
            component.SetVariable("limit", 2);

            Sequence sequence = SequenceLoader.FromFile(args[0], component, true, false, false, true);
            component.Start(sequence);
            Console.WriteLine("start: {0}", component.State);

            // Ten frames of 0.5 each advance the component by 5.0 in total.
            for (int frame = 1; frame <= 10; frame++)
            {
                component.Update(0.5f);
                Console.WriteLine("frame {0}: {1}", frame, component.State);
            }
            return 0;
        }
    }
}
