/*
 * Tests block factories, block templates and SimpleBlock, which wraps a plain class described by
 * attributes. CounterBlock and ParityCheck are valid plain classes, loaded from XML through
 * SequenceLoader and run on a component from Helpers.Hero. Each of the later plain classes breaks
 * one rule, and BadSimpleBlocksAreRefused pairs it with the exact message SimpleBlockDefinition
 * throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixtarex.Engine;
using Xunit;

namespace Ixtarex.Sequences.Tests
{
    /// <summary>
    /// A simple block: counts by Step, answers "Low" or "High".
    /// </summary>
    [SequenceBlock("Counter", "Test")]
    [BlockOutputs("Low", "High")]
    public class CounterBlock
    {
        /// <summary>
        /// The entry with no name gives an input connection named after the method, "Add". With
        /// Step 2, the first run makes Total 2, which is not above 2, so it answers "Low"; the
        /// second makes it 4 and answers "High".
        /// </summary>
        [BlockEntry]
        public string Add()
        {
            Total += Step;
            return Total > 2 ? "High" : "Low";
        }

        /// <summary>
        /// The name given in the attribute replaces the method name, so the test runs it through
        /// connection "Reset". Taking IScriptContext is accepted, while an int parameter
        /// (BadParameters) is refused.
        /// </summary>
        [BlockEntry("Reset")]
        public string Clear(IScriptContext context)
        {
            Total = 0;
            return "Low";
        }

        /// <summary>
        /// Parameter connection; the test feeds it from a constant block through the "Step"
        /// connection.
        /// </summary>
        [BlockParameter]
        public int Step { get; set; }

        /// <summary>
        /// Result connection; the test links it to variable "total" and sees the new value after
        /// each run, 4 after two adds and 0 after Reset.
        /// </summary>
        [BlockResult]
        public int Total { get; private set; }
    }

    /// <summary>
    /// An enum return type needs no BlockOutputs: its member names become the output connections,
    /// in declaration order.
    /// </summary>
    public enum Parity
    {
        Even,
        Odd
    }

    /// <summary>
    /// The block name is "Parity", yet the test loads it from a &lt;ParityCheck&gt; element.
    /// </summary>
    [SequenceBlock("Parity", "Test")]
    public class ParityCheck
    {
        [BlockEntry]
        public Parity Check()
        {
            return Number % 2 == 0 ? Parity.Even : Parity.Odd;
        }

        [BlockParameter]
        public int Number { get; set; }
    }

    /// <summary>
    /// Refused: no method carries [BlockEntry].
    /// </summary>
    public class NoEntry
    {
        public void Add()
        {
        }
    }

    /// <summary>
    /// Refused: entries return string and void, and all entries must share one return type.
    /// </summary>
    public class MixedReturns
    {
        [BlockEntry]
        public string A()
        {
            return "";
        }

        [BlockEntry]
        public void B()
        {
        }
    }

    /// <summary>
    /// Refused: a string return needs [BlockOutputs] to name the outputs.
    /// </summary>
    public class StringWithoutOutputs
    {
        [BlockEntry]
        public string A()
        {
            return "";
        }
    }

    /// <summary>
    /// Refused: int is not an accepted entry return type.
    /// </summary>
    public class IntReturn
    {
        [BlockEntry]
        public int A()
        {
            return 0;
        }
    }

    /// <summary>
    /// Refused: an entry may not take an int parameter.
    /// </summary>
    public class BadParameters
    {
        [BlockEntry]
        public void A(int value)
        {
        }
    }

    /// <summary>
    /// The false argument makes a property with no parameter connection, and CanConnect false, as
    /// PropertiesMadeWithoutAConnectionHaveNone checks.
    /// </summary>
    public class UnconnectedPropertiesBlock : ActionBlock
    {
        public UnconnectedPropertiesBlock()
        {
            AddProperty<int>("level", false);
            AddProperty(typeof(string), "tag", false);
        }
    }

    public class BlockFactoryTests
    {
        [Fact]
        public void FactoriesListAndMakeBlocks()
        {
            // FromName, FromType and FromBlock return the same factory instance for one block
            // type. Names with no registered block give null.
            BlockFactory expression = BlockFactory.FromName("Expression");
            Assert.Equal(typeof(ExpressionBlock), expression.BlockType);
            Assert.Same(expression, BlockFactory.FromType(typeof(ExpressionBlock)));
            Assert.Same(expression, BlockFactory.FromBlock(new ExpressionBlock()));
            Assert.Same(BlockFactory.FromType(typeof(IfBlock)), BlockFactory.FromBlock(BlockFactory.FromName("If").CreateBlock()));
            Assert.IsType<WaitTimeBlock>(BlockFactory.CreateBlock<WaitTimeBlock>());
            Assert.Contains(BlockFactory.FromName("Counter"), BlockFactory.AllFactories);
            // The "Value" category holds exactly these four factories.
            Assert.Equal(new[] { "Constant", "ObjectReference", "Property", "Variable" }, BlockFactory.GetCategoryFactories("Value").Select(f => f.Name).OrderBy(n => n));
            Assert.Null(BlockFactory.FromName("Door"));
            Assert.Null(BlockFactory.FromName("Engine"));

            Assert.Contains(new BlockInventory().AllTemplates, t => t.BlockName == "Counter");
            // The unknown "Unknown" key does not stop creation, and the string "3" comes back from
            // Get as the int 3.
            BlockTemplate template = new BlockTemplate("Hello", "Constant", new Dictionary<string, string> { { "ConstantValue", "3" }, { "Unknown", "x" } });
            ConstantBlock constant = (ConstantBlock)template.CreateBlock();
            Assert.Equal(3, constant.Get(null));
            Assert.False(constant.DisableOnChangeEvent);
            Assert.Equal("Value", template.GetCategory());
            Assert.Equal("Constant", template.GetCustomName());
            // An Event template has an empty category, and SubStateMachine's custom name differs
            // from its block name.
            Assert.Equal("", new BlockTemplate("E", "Event", null).GetCategory());
            Assert.Equal("Sub state", new BlockTemplate("S", "SubStateMachine", null).GetCustomName());
        }

        [Fact]
        public void SimpleBlockWrapsAPlainClass()
        {
            SequenceComponent component = Helpers.Hero(new Door());
            Sequence sequence = SequenceLoader.FromString(Helpers.Xml(
                "<Counter Id='1' /><Constant Id='2' ConstantValue='2' /><Variable Id='3' VariableName='total' />",
                "<Link Source='2.get' Target='1.Step' /><Link Source='1.Total' Target='3.set' />"), component);
            SimpleBlock counter = sequence.Blocks.OfType<SimpleBlock>().Single();

            Assert.Equal(typeof(CounterBlock), counter.ClassType);
            // Connections come in the order info, inputs, outputs, results, parameters.
            Assert.Equal(new[] { "_info:Info", "Add:Input", "Reset:Input", "Low:Output", "High:Output", "Total:Result", "Step:Parameter" },
                counter.Connections.Select(c => c.Name + ":" + c.Type));
            Assert.Equal("Low", counter.Run(counter.GetConnection("Add"), component).NextConnection.Name);
            Assert.Equal("High", counter.Run(counter.GetConnection("Add"), component).NextConnection.Name);
            Assert.Equal(4, component.GetVariable("total"));
            Assert.Equal("Low", counter.Run(counter.GetConnection("Reset"), component).NextConnection.Name);
            Assert.Equal(0, component.GetVariable("total"));
        }

        [Fact]
        public void SimpleBlockNamedOtherwiseThanItsClassIsMadeByItsElementName()
        {
            SequenceComponent component = Helpers.Hero(new Door());
            Sequence sequence = SequenceLoader.FromString(Helpers.Xml(
                "<ParityCheck Id='1' /><Constant Id='2' ConstantValue='3' />", "<Link Source='2.get' Target='1.Number' />"), component);
            SimpleBlock parity = sequence.Blocks.OfType<SimpleBlock>().Single();

            // 3 % 2 is 1, so Check answers Odd.
            Assert.Equal(new[] { "Even", "Odd" }, parity.Connections.Where(c => c.Type == ConnectionType.Output).Select(c => c.Name));
            Assert.Equal("Odd", parity.Run(parity.GetConnection("Check"), component).NextConnection.Name);
        }

        [Fact]
        public void PropertiesMadeWithoutAConnectionHaveNone()
        {
            UnconnectedPropertiesBlock block = new UnconnectedPropertiesBlock();

            Assert.DoesNotContain(block.Connections, c => c.Type == ConnectionType.Parameter);
            Assert.All(block.Properties, p => Assert.False(p.CanConnect));
        }

        [Theory]
        [InlineData(typeof(NoEntry), "No entry point found in class block 'NoEntry'")]
        [InlineData(typeof(MixedReturns), "All entry points must have same return type in class block 'MixedReturns'")]
        [InlineData(typeof(StringWithoutOutputs), "Class 'StringWithoutOutputs' has string as entrypoint return type without declared [BlockOutputs].")]
        [InlineData(typeof(IntReturn), "Invalid entry point return type 'Int32' in class block 'IntReturn'. ")]
        [InlineData(typeof(BadParameters), "Invalid entrypoint parameters")]
        public void BadSimpleBlocksAreRefused(Type type, string message)
        {
            // The checks run in the SimpleBlockDefinition constructor. The messages must match
            // exactly, including the trailing space in the IntReturn one.
            Assert.Equal(message, Assert.Throws<SequenceException>(() => new SimpleBlockDefinition(type.Name, type)).Message);
        }
    }
}
