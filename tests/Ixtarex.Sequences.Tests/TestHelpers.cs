/*
 * Fixtures for the sequence tests: a Door component with a Knocked event and a mix of scriptable
 * and plain methods. Helpers wrap block and link XML into a sequence document and build the Hero
 * and Gate game objects. The assembly attribute turns off parallel test runs, so tests sharing
 * SequenceReflection.Instance and global variables run one at a time.
 */
using System;
using Ixtarex.Engine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ixtarex.Sequences.Tests
{
    public class KnockEventArgs : EventArgs
    {
        public KnockEventArgs(int strength)
        {
            Strength = strength;
        }

        public int Strength { get; private set; }
    }

    /// <summary>
    /// A component of a test game object.
    /// </summary>
    public class Door
    {
        public int Width { get; set; }
        public int Height { get; set; }

        public event EventHandler<KnockEventArgs> Knocked;

        public void Knock(int strength)
        {
            if (Knocked != null) Knocked(this, new KnockEventArgs(strength));
        }

        [Scriptable]
        public int Paint(int coats, object target)
        {
            Height = coats;
            return target is GameObject ? coats * 2 : 0;
        }

        [Scriptable]
        public void Close(MethodBlock.EventOut<int> closed, int by)
        {
            closed.Trigger(Width + by);
        }

        [Scriptable]
        public static void Count()
        {
        }

        /// <summary>
        /// Public but without [Scriptable], so method lookups reject it.
        /// </summary>
        public void Hidden()
        {
        }
    }

    public static class Helpers
    {
        public static string Xml(string blocks, string links = "")
        {
            return "<Sequence><Blocks>" + blocks + "</Blocks><Links>" + links + "</Links></Sequence>";
        }

        /// <summary>
        /// A game object "Hero" with a door and a sequence component, beside a game object "Gate".
        /// </summary>
        public static SequenceComponent Hero(Door door)
        {
            return new SequenceComponent(new GameObject("Hero", door), new GameObject("Gate"));
        }
    }
}
