using System.Linq;
using Xunit;

namespace Ixtarex.Sequences.Tests
{
    public class LoaderTests
    {
        [Fact]
        public void FromStringLoadsBlocksPropertiesAndLinks()
        {
            Sequence sequence = SequenceLoader.FromString(
                "<Sequence><Blocks>" +
                "<Event Id='1' EventName='Tick' />" +
                "<Expression Id='2' ExpressionString='a + 1' />" +
                "<Variable Id='3' VariableName='a' InitialValue='4' />" +
                "</Blocks><Links>" +
                "<Link Source='1.out' Target='2.in' />" +
                "<Link Source='3.get' Target='2.a' />" +
                "</Links></Sequence>", null);

            Assert.Equal(3, sequence.Blocks.Count());
            Assert.Equal("Tick", sequence.EntryPoints.OfType<EventBlock>().Single().EventName.Value);
            ExpressionBlock expression = sequence.Blocks.OfType<ExpressionBlock>().Single();
            Assert.Equal("a + 1", expression.ExpressionString);
            VariableBlock variable = sequence.Blocks.OfType<VariableBlock>().Single();
            Assert.Equal("4", variable.InitialValue);
            Assert.Equal(2, sequence.Links.Count());
            Assert.Same(variable, expression.FindParameter("a").Links.Single().Source.Block);
        }
    }
}
