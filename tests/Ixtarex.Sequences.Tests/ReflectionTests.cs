/*
 * Checks that SequenceReflection, reached through its shared Instance, resolves classes,
 * [Scriptable] methods and events by name and gives null for unknown or unattributed ones. It also
 * checks that method and event lookups are cached per type until ClearAllCaches drops them.
 */
using Xunit;

namespace Ixtarex.Sequences.Tests
{
    public class ReflectionTests
    {
        private const string DoorClass = "Ixtarex.Sequences.Tests.Door";

        [Fact]
        public void FindsTypesScriptableMethodsAndEvents()
        {
            SequenceReflection reflection = SequenceReflection.Instance;

            Assert.Equal(typeof(Door), reflection.GetType(DoorClass));
            Assert.Equal(typeof(Ixtarex.Engine.SequenceComponent), reflection.GetType(SequenceLoader.SEQUENCE_COMPONENT_TXT));
            Assert.Null(reflection.GetType("Ixtarex.Sequences.Tests.Window"));
            Assert.Equal("Paint", reflection.GetMethod(DoorClass, "Paint").Name);
            // Hidden and Knock are both public but lack [Scriptable], so both lookups are expected
            // to fail; the event Knocked needs no attribute.
            Assert.Null(reflection.GetMethod(DoorClass, "Hidden"));
            Assert.Null(reflection.GetMethod(DoorClass, "Knock"));
            Assert.Equal("Knocked", reflection.GetEvent(DoorClass, "Knocked").Name);
            Assert.Null(reflection.GetEvent(DoorClass, "Slammed"));
        }

        [Fact]
        public void CachesUntilCleared()
        {
            // Instance is shared by all tests, so its cache may already hold entries; these two
            // calls make sure Paint and Knocked are in it.
            SequenceReflection reflection = SequenceReflection.Instance;
            reflection.GetMethod(DoorClass, "Paint");
            reflection.GetEvent(DoorClass, "Knocked");

            SequenceReflection.TypeCache cache = reflection.GetTypeCache(DoorClass);
            Assert.Same(cache.methodsCache["Paint"], reflection.GetMethod(DoorClass, "Paint"));
            Assert.Same(cache.eventsCache["Knocked"], reflection.GetEvent(DoorClass, "Knocked"));

            // After clearing, the Door cache is gone, yet GetType still resolves the class.
            reflection.ClearAllCaches();
            Assert.Null(reflection.GetTypeCache(DoorClass));
            Assert.Equal(typeof(Door), reflection.GetType(DoorClass));
        }
    }
}
