/*
 * Checks how text becomes typed values. SequenceProperty.ParseAs and CanParse are tested for each
 * supported type. Properties are set from strings and evaluated from their immediate value or a
 * linked connection. ConstantBlock parses single literals and lists, and SequenceLoaderHelper
 * parses numbers with fallback defaults.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Ixtarex.Sequences.Tests
{
    public class ValueTests
    {
        [Fact]
        public void ParsesEachTypeItKnows()
        {
            Assert.Equal("a b", SequenceProperty.ParseAs(typeof(string), "a b"));
            // string[] splits on the comma and drops the space after it.
            Assert.Equal(new[] { "a", "b" }, SequenceProperty.ParseAs(typeof(string[]), "a, b"));
            Assert.Equal(-3, SequenceProperty.ParseAs(typeof(int), "-3"));
            Assert.Equal(2.5f, SequenceProperty.ParseAs(typeof(float), "2.5"));
            Assert.Equal(true, SequenceProperty.ParseAs(typeof(bool), "True"));
            Assert.Equal(VariableContext.Global, SequenceProperty.ParseAs(typeof(VariableContext), "Global"));
            Assert.Equal("Hero", ((InstanceField)SequenceProperty.ParseAs(typeof(InstanceField), "Hero")).Value);
            Assert.IsType<ClassField>(SequenceProperty.ParseAs(typeof(ClassField), "C"));
            Assert.IsType<PropertyField>(SequenceProperty.ParseAs(typeof(PropertyField), "P"));
            Assert.IsType<MethodField>(SequenceProperty.ParseAs(typeof(MethodField), "M"));
            Assert.IsType<EventField>(SequenceProperty.ParseAs(typeof(EventField), "E"));
            // double is not supported: ParseAs gives null and CanParse gives false instead of
            // throwing.
            Assert.Null(SequenceProperty.ParseAs(typeof(double), "1"));

            Assert.True(SequenceProperty.CanParse(typeof(EventField)));
            Assert.True(SequenceProperty.CanParse(typeof(string[])));
            Assert.True(SequenceProperty.CanParse(typeof(VariableContext)));
            Assert.False(SequenceProperty.CanParse(typeof(double)));
        }

        [Fact]
        public void PropertiesTakeTextAndEvaluateImmediateOrConnected()
        {
            VariableBlock variable = new VariableBlock();
            foreach (SequenceProperty property in variable.Properties)
            {
                // Every property of a VariableBlock takes text; Context gets an enum name and the
                // others "7", which VariableName keeps as a string.
                property.FromString(property.Name == "Context" ? "Fiber" : "7");
            }
            Assert.Equal(VariableContext.Fiber, variable.Context);
            Assert.Equal("7", variable.VariableName);
            Assert.Equal("7", variable.Properties.First(p => p.Name == "VariableName").Evaluate(null));
            // An unset string property prints as empty.
            Assert.Equal("", new SequenceProperty(typeof(string), "s").ToString());

            Connection parameter = new Connection("time", variable, ConnectionType.Parameter, typeof(float));
            // With UseConnection false, Evaluate gives the immediate value even though a
            // connection is attached.
            SequenceProperty<float> time = new SequenceProperty<float>("time", parameter) { ImmediateValue = 1.5f, UseConnection = false };
            Assert.Equal(1.5f, time.Evaluate(null));
            ConstantBlock constant = new ConstantBlock { ConstantValue = "4" };
            // Linking through a fresh Sequence connects the constant to the parameter, so with
            // UseConnection on the property reads "4" as the float 4.
            new Sequence("").AddLink(new Link(constant.GetConnection("get"), parameter));
            time.UseConnection = true;
            Assert.Equal(4f, time.Evaluate(null));
            // A SequenceException is expected when the connection given is the constant's get
            // output instead of a parameter.
            Assert.Throws<SequenceException>(() => new SequenceProperty(typeof(int), "x", constant.GetConnection("get")));
        }

        [Fact]
        public void ConstantValuesAreReadFromText()
        {
            // A comma list becomes a List<object>: quotes keep "a, b" together as one string,
            // numbers become int or float, true becomes a bool and an unquoted word stays a
            // string.
            Assert.Equal(new List<object> { 1, "a, b", 2.5f, true, "word" }, new ConstantBlock { ConstantValue = "1, \"a, b\", 2.5, true, word" }.Get(null));
            // Quotes force a string even when the text is a number.
            Assert.Equal("12", new ConstantBlock { ConstantValue = "\"12\"" }.Get(null));
            Assert.Equal(12, new ConstantBlock { ConstantValue = "12" }.Get(null));
            Assert.Equal(false, new ConstantBlock { ConstantValue = "False" }.Get(null));
            // A literal with a decimal point yields float.
            Assert.Equal(typeof(float), new ConstantBlock { ConstantValue = "-0.25" }.DataType);
        }

        [Fact]
        public void LoaderHelperParsesNumbersOrGivesTheDefault()
        {
            Assert.Equal(1.5f, SequenceLoaderHelper.ParseFloat("1.5", 0f));
            Assert.Equal(-2f, SequenceLoaderHelper.ParseFloat("x", -2f));
            Assert.Equal(7, SequenceLoaderHelper.ParseInt("7", 0));
            // "7.5" is not an int, so the default 3 comes back.
            Assert.Equal(3, SequenceLoaderHelper.ParseInt("7.5", 3));
            // 16777217 is 2^24 + 1, the smallest positive int a float cannot hold, so it is
            // expected to round-trip exactly as an int.
            int large = SequenceLoaderHelper.ParseInt("16777217", 0);
            Assert.Equal(16777217, large);
        }
    }
}
