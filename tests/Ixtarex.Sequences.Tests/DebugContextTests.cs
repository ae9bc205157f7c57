/*
 * Tests SequenceDebugContext: contexts are shared per file path in a static dictionary and
 * released by reference count. A context follows its file when the file is renamed. Breakpoints
 * are merged by block id. The debug events fire for script contexts, breaks, steps and continue,
 * and the test checks the pause state seen inside each handler.
 */
using System.Collections.Generic;
using System.Linq;
using Ixtarex.Engine;
using Xunit;

namespace Ixtarex.Sequences.Tests
{
    public class DebugContextTests
    {
        [Fact]
        public void ContextsAreSharedPerFileCountedAndRenamed()
        {
            // Two CreateContext calls for one path return one instance. It leaves the dictionary
            // only after two RemoveRef calls, as the checks after the rename show.
            SequenceDebugContext first = SequenceDebugContext.CreateContext("debug/a.xml");
            SequenceDebugContext second = SequenceDebugContext.CreateContext("debug/a.xml");
            Assert.Same(first, second);
            Assert.NotSame(first, SequenceDebugContext.CreateContext("debug/b.xml"));

            // The new name comes first and the old one second; the entry moves from a.xml to
            // c.xml.
            SequenceDebugContext.OnSequenceFileNameChanged("debug/c.xml", "debug/a.xml");
            Assert.False(SequenceDebugContext.SequenceDebugContextDict.ContainsKey("debug/a.xml"));
            first.RemoveRef();
            Assert.Same(first, SequenceDebugContext.SequenceDebugContextDict["debug/c.xml"]);
            first.RemoveRef();
            Assert.False(SequenceDebugContext.SequenceDebugContextDict.ContainsKey("debug/c.xml"));
            // The dictionary is static, so this release keeps b.xml from staying in it for later
            // tests.
            SequenceDebugContext.SequenceDebugContextDict["debug/b.xml"].RemoveRef();

            // A Sequence takes the shared context for its path on construction, and Dispose
            // releases it.
            Sequence sequence = new Sequence("debug/d.xml");
            Assert.Same(sequence.DebugContext, SequenceDebugContext.SequenceDebugContextDict["debug/d.xml"]);
            sequence.Dispose();
            Assert.False(SequenceDebugContext.SequenceDebugContextDict.ContainsKey("debug/d.xml"));
        }

        [Fact]
        public void BreakpointsAreAddedOncePerBlock()
        {
            SequenceDebugContext context = new SequenceDebugContext();
            Breakpoint breakpoint = new Breakpoint("7");
            int changes = 0;
            breakpoint.Changed += (s, e) => changes++;
            context.AddBreakpoint(breakpoint);

            // Adding a breakpoint for a block id already held updates the held one rather than
            // adding another. The test expects two Changed events over the three adds.
            Breakpoint update = new Breakpoint("7") { Condition = "a > 1", Enabled = false };
            context.AddBreakpoint(update);
            context.AddBreakpoint(new Breakpoint("7") { Condition = "a > 1", Enabled = false });

            Assert.Same(breakpoint, context.BreakpointList.Single());
            Assert.True(breakpoint.Compare(update));
            // Compare looks at more than the id: a fresh breakpoint for "7" with default settings
            // does not match.
            Assert.False(breakpoint.Compare(new Breakpoint("7")));
            Assert.Equal(2, changes);

            // Removal matches by block id, not by instance.
            context.RemoveBreakpoint(new Breakpoint("7"));
            Assert.Empty(context.BreakpointList);
        }

        [Fact]
        public void ScriptContextsAndStepping()
        {
            SequenceDebugContext context = new SequenceDebugContext();
            SequenceComponent component = new SequenceComponent(new GameObject("Hero"));
            List<string> events = new List<string>();
            context.ScriptContextAdded += (s, e) => events.Add("Added " + (e.Context == component));
            context.ScriptContextRemoved += (s, e) => events.Add("Removed " + (e.Context == component));
            context.BreakpointReached += (s, e) => events.Add("Break " + e.InstanceName + " " + e.BlockId + " " + context.IsPaused);
            context.Step += (s, e) => events.Add("Step");
            context.Continue += (s, e) => events.Add("Continue " + context.IsPaused);

            context.AddScriptContext("Hero", component);
            Assert.Equal("Hero", context.ScriptContexts[component]);
            context.OnBreak("Hero", "7");
            context.OnStep();
            Assert.True(context.IsPaused);
            context.OnContinue();
            context.RemoveScriptContext(component);

            // IsPaused is already true when BreakpointReached is raised, and already false when
            // Continue is raised.
            Assert.Equal(new[] { "Added True", "Break Hero 7 True", "Step", "Continue False", "Removed True" }, events);
            Assert.Empty(context.ScriptContexts);
        }
    }
}
