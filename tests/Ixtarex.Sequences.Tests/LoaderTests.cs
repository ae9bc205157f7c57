/*
 * Tests SequenceLoader. The loader reads blocks and their properties from attributes or child
 * elements, and links written as "blockId.connectionName". Loading options keep info blocks only
 * with styles and serial hints only on request. Links are ordered by priority, event entry points
 * are sorted, and files are read through an ISequenceFileManager.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace Ixtarex.Sequences.Tests
{
    public class LoaderTests
    {
        [Fact]
        public void FromStringLoadsBlocksPropertiesAndLinks()
        {
            // The loader takes properties from attributes or from child elements, like
            // ExpressionString. Target "2.a" names a parameter connection created from the
            // expression. No script context is passed.
            Sequence sequence = SequenceLoader.FromString(
                "<Sequence><Blocks>" +
                "<Event Id='1' EventName='Tick' />" +
                "<Expression Id='2'><ExpressionString>a + 1</ExpressionString></Expression>" +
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

        [Fact]
        public void InfoBlocksLoadOnlyWithStyles()
        {
            // Comment and Section blocks are dropped unless the last flag is true.
            string xml = Helpers.Xml("<Comment Id='1' Comment='note' /><Section Id='2' Title='part' /><Constant Id='3' ConstantValue='1' />");

            Assert.Single(SequenceLoader.FromString(xml, null).Blocks);
            Sequence styled = SequenceLoader.FromString(xml, null, false, false, true);
            Assert.Equal(new[] { "note", "part", "1" }, styled.Blocks.Select(b => b.Text));
        }

        [Fact]
        public void SerialHintsAreKeptOnlyOnRequest()
        {
            // The two true flags keep block and link Ids as serial hints; by default, SerialHints
            // is null.
            string xml = Helpers.Xml("<Constant Id='7' /><Constant Id='8' />", "<Link Id='3' Source='7.get' Target='8.get' />");

            Sequence plain = SequenceLoader.FromString(xml, null);
            Assert.All(plain.Blocks, b => Assert.Null(b.SerialHints));
            Assert.Null(plain.Links.Single().SerialHints);
            Sequence hinted = SequenceLoader.FromString(xml, null, true, true);
            Assert.Equal(new[] { "7", "8" }, hinted.Blocks.Select(b => b.SerialHints.Id));
            Assert.Equal("3", hinted.Links.Single().SerialHints.Id);
        }

        [Fact]
        public void LinksAreAddedInPriorityOrderWithTheirText()
        {
            // Links are ordered by ascending Priority, so C comes before B. Link text is trimmed.
            // The link to the missing block 9 is dropped without an error.
            Sequence sequence = SequenceLoader.FromString(Helpers.Xml(
                "<State Id='1' State='A' /><State Id='2' State='B' /><State Id='3' State='C' />",
                "<Link Source='1.out' Target='2.in' Priority='2' Text=' x &gt; 1 ' />" +
                "<Link Source='1.out' Target='3.in' Priority='1' />" +
                "<Link Source='1.out' Target='9.in' />"), null);

            List<Link> links = sequence.Blocks.OfType<StateBlock>().First().OutConnection.Links.ToList();
            Assert.Equal(new[] { "C", "B" }, links.Select(l => l.Target.Block.Text));
            Assert.Equal("x > 1", links[1].Text);
        }

        [Fact]
        public void EventBlocksAreSortedExitStateFirst()
        {
            // ExitState events come first, deepest state path first; PostEnterState events follow,
            // shallowest first. The true flag keeps serial hints so the Ids can be read.
            Sequence sequence = SequenceLoader.FromString(Helpers.Xml(
                "<Event Id='1' EventName='PostEnterState' States='A.B' />" +
                "<Event Id='2' EventName='ExitState' States='A' />" +
                "<Event Id='3' EventName='PostEnterState' States='A' />" +
                "<Event Id='4' EventName='ExitState' States='A.B' />"), null, true);

            Assert.Equal(new[] { "4", "2", "3", "1" }, sequence.EntryPoints.Select(b => b.SerialHints.Id));
        }

        /// <summary>
        /// Serves any path ending in memory.xml from memory and reads other paths from disk,
        /// recording each requested path.
        /// </summary>
        private class MemoryFileManager : ISequenceFileManager
        {
            public List<string> Paths = new List<string>();

            public Stream GetFileStreamRead(string path)
            {
                Paths.Add(path);
                if (path.EndsWith("memory.xml"))
                {
                    return new MemoryStream(Encoding.UTF8.GetBytes(Helpers.Xml("<Constant Id='1' ConstantValue='5' />")));
                }
                return File.OpenRead(path);
            }
        }

        [Fact]
        public void CustomFileManagerServesTheFiles()
        {
            MemoryFileManager fileManager = new MemoryFileManager();

            Sequence sequence = SequenceLoader.FromFile("memory.xml", null, false, fileManager: fileManager);

            Assert.Equal("5", sequence.Blocks.OfType<ConstantBlock>().Single().ConstantValue);
            // The loader hands the file manager the full path of the relative name.
            Assert.Equal(Path.GetFullPath("memory.xml"), fileManager.Paths.Single());
        }
    }
}
