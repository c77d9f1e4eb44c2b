/*
 * Tests the command-line switch parser. Switches are registered on a CommandLineSwitchRegistrar
 * and read from arguments of the form "/name:value". Names, aliases and enum symbols match
 * case-insensitively, and a unique prefix also works, but an exact match wins over longer names
 * that share it. The tests check typed values, defaults, required switches, registration clashes
 * and Describe's nested output, and they compare error messages verbatim.
 */
using System;
using Common.CommandLine;
using Common.Patterns.Describable;
using Xunit;

namespace Common.Tests
{
    public class CommandLineTests
    {
        public enum Mode { Fast, Slow, Safe }

        private static SwitchEnum<Mode> ModeSwitch()
        {
            // Default is Fast. A two-argument EnumSymbol takes its symbol name from the enum value
            // ("Fast", "Slow"), while the three-argument one sets it explicitly ("safe"). That
            // makes "S" a prefix of two symbols.
            return new SwitchEnum<Mode>("mode", SwitchUsage.Optional, Mode.Fast, "speed", null, new[]
            {
                new EnumSymbol<Mode>(Mode.Fast, "quick"),
                new EnumSymbol<Mode>(Mode.Slow, "careful"),
                new EnumSymbol<Mode>("safe", Mode.Safe, "checked")
            });
        }

        private static CommandLineSwitchRegistrar PortRegistrar()
        {
            var registrar = new CommandLineSwitchRegistrar();
            // "port" with alias "p" and "portal" share the prefix "port". This lets tests separate
            // exact, prefix and ambiguous matches.
            registrar.RegisterSwitch(new SwitchInt("port", SwitchUsage.Optional, 80, "tcp port", new[] { "p" }));
            registrar.RegisterSwitch(new SwitchString("portal", SwitchUsage.Optional, "home", "start page", null));
            return registrar;
        }

        [Fact]
        public void Parse_GivesTypedValuesByNameAliasAndPrefix()
        {
            var registrar = new CommandLineSwitchRegistrar();
            var name = registrar.Register(new SwitchString("name", SwitchUsage.Required, null, "who", null));
            var port = registrar.Register(new SwitchInt("port", SwitchUsage.Optional, 80, "tcp port", new[] { "p" }));
            var verbose = registrar.Register(new SwitchBool("verbose", SwitchUsage.Optional, false, "chatty", null));
            var mode = registrar.Register(ModeSwitch());

            // Upper-case "NAME" matches name. "P" is port's alias and, coming after "/port:1",
            // overrides it to 8080. "verb" is a prefix of verbose, where "+" means true. "sl" is a
            // prefix of only the Slow symbol.
            registrar.Parse(new[] { "/NAME:world", "/port:1", "/P:8080", "/verb:+", "/mode:sl" });

            Assert.Equal("world", name.Value);
            Assert.Equal(8080, port.Value);
            Assert.True(verbose.Value);
            Assert.Equal(Mode.Slow, mode.Value);
            // The same parsed value is also reachable untyped, by switch name, through Values.
            Assert.Equal(8080, registrar.Values["port"].ValueObj);
        }

        [Fact]
        public void Parse_AbsentSwitches_TakeDefaultsOrFailWhenRequired()
        {
            var registrar = new CommandLineSwitchRegistrar();
            var name = registrar.Register(new SwitchString("name", SwitchUsage.Required, null, "who", null));
            var port = registrar.Register(new SwitchInt("port", SwitchUsage.Optional, 80, "tcp port", null));
            var mode = registrar.Register(ModeSwitch());

            // An empty value after the colon counts as given: name becomes "" and the required
            // check passes. The absent switches keep their defaults, 80 and Fast.
            registrar.Parse(new[] { "/name:" });
            Assert.Equal("", name.Value);
            Assert.Equal(80, port.Value);
            Assert.Equal(Mode.Fast, mode.Value);

            // A missing required switch fails the whole Parse, even though "/port:1" itself was
            // valid.
            var ex = Assert.Throws<ApplicationException>(() => registrar.Parse(new[] { "/port:1" }));
            Assert.Equal("Required Switch:name was not specified", ex.Message);
        }

        [Theory]
        [InlineData("/port:1", "port", 1)]
        [InlineData("/porta:x", "portal", "x")]
        public void Parse_ExactNameWinsOverLongerNames_UniquePrefixSelects(string pArg, string pSwitch, object pValue)
        {
            var registrar = PortRegistrar();
            registrar.Parse(new[] { pArg });
            // "port" is an exact name, so it wins even though "portal" starts with it. "porta" is
            // a prefix of portal only.
            Assert.Equal(pValue, registrar.Values[pSwitch].ValueObj);
        }

        [Theory]
        [InlineData("/po:1", "Ambigious Switch:po, Matching Aliases: port,portal")]
        [InlineData("/x:1", "Unknown Switch:x")]
        [InlineData("port:1", "Poorly Formated Switch:port:1")]
        [InlineData("/port=1", "Poorly Formated Switch:/port=1")]
        public void Parse_BadArguments_Throw(string pArg, string pMessage)
        {
            var ex = Assert.Throws<ApplicationException>(() => PortRegistrar().Parse(new[] { pArg }));
            Assert.Equal(pMessage, ex.Message);
        }

        [Fact]
        public void RegisterSwitch_RefusesATakenNameOrAlias()
        {
            var registrar = PortRegistrar();
            var ex = Assert.Throws<ApplicationException>(() =>
                registrar.RegisterSwitch(new SwitchBool("P", SwitchUsage.Optional, false, "", null)));
            Assert.Equal("The Alias P has already been defined against the Switch[port]", ex.Message);
            Assert.Throws<ApplicationException>(() =>
                registrar.RegisterSwitch(new SwitchBool("quiet", SwitchUsage.Optional, false, "", new[] { "Portal" })));
            // The alias "Portal" clashes with the switch name portal. Neither refused switch was
            // added, so only the two original switches remain.
            Assert.Equal(2, registrar.GetRegisteredSwitches().Count);
        }

        [Theory]
        [InlineData("1", true)]
        [InlineData("tR", true)]
        [InlineData("-", false)]
        [InlineData("FA", false)]
        public void SwitchBool_Parse(string pText, bool pExpected)
        {
            var value = (ISwitchValue<bool>)new SwitchBool("b", SwitchUsage.Optional, false, "", null).Parse(pText);
            Assert.Equal(pExpected, value.Value);
        }

        [Fact]
        public void TypedSwitches_RejectBadText()
        {
            // "yes" is not a form SwitchBool accepts.
            Assert.Throws<FormatException>(() => new SwitchBool("b", SwitchUsage.Optional, false, "", null).Parse("yes"));
            Assert.Throws<FormatException>(() => new SwitchInt("i", SwitchUsage.Optional, 0, "", null).Parse("ten"));
            var ambiguous = Assert.Throws<ApplicationException>(() => ModeSwitch().Parse("S"));
            // "S" prefixes both Slow and safe. The message lists the matching symbol names in
            // declaration order.
            Assert.Equal("Ambigious Symbol:S for Switch:mode, Matching Symbols: Slow,safe", ambiguous.Message);
            // A full symbol name is not ambiguous with a longer symbol that starts with it.
            var nested = new SwitchEnum<Mode>("mode", SwitchUsage.Optional, Mode.Slow, "", null,
                new[] { new EnumSymbol<Mode>("Faster", Mode.Slow, ""), new EnumSymbol<Mode>(Mode.Fast) });
            // "fast" equals the symbol Fast exactly, so it wins over "Faster", which only starts
            // with it.
            Assert.Equal(Mode.Fast, ((ISwitchValue<Mode>)nested.Parse("fast")).Value);
            var unknown = Assert.Throws<ApplicationException>(() => ModeSwitch().Parse("x"));
            Assert.Equal("Unknown Symbol:x for Switch:mode", unknown.Message);
            // An enum switch with no symbols is refused when it is constructed.
            Assert.Throws<ArgumentException>(() =>
                new SwitchEnum<int>("n", SwitchUsage.Optional, 0, "", null, new EnumSymbol<int>[0]));
        }

        [Fact]
        public void Describe_WritesEachSwitchAsNestedTopics()
        {
            var registrar = new CommandLineSwitchRegistrar();
            registrar.RegisterSwitch(new SwitchString("name", SwitchUsage.Required, null, "who", new[] { "n", "who" }));
            registrar.RegisterSwitch(ModeSwitch());
            var writer = new DescriptionWriter("Switches");

            registrar.Describe(writer);

            // Each switch becomes a Switch topic, indented two spaces per level, with Name,
            // General (its description), Usage, one Alias per alias and DefaultValue, which is
            // empty when the default is null. For the enum switch, each symbol adds a "name -
            // description" Validation line, and the default symbol also writes a DefaultValue line
            // right after its Validation line.
            Assert.Equal(string.Join(Environment.NewLine,
                "<Switches>",
                "  <Switch>",
                "    <Name>name</Name>",
                "    <General>who</General>",
                "    <Usage>Required</Usage>",
                "    <Alias>n</Alias>",
                "    <Alias>who</Alias>",
                "    <DefaultValue></DefaultValue>",
                "  </Switch>",
                "  <Switch>",
                "    <Name>mode</Name>",
                "    <General>speed</General>",
                "    <Usage>Optional</Usage>",
                "    <DefaultValue>Fast</DefaultValue>",
                "    <Validation>Fast - quick</Validation>",
                "    <DefaultValue>Fast - quick</DefaultValue>",
                "    <Validation>Slow - careful</Validation>",
                "    <Validation>safe - checked</Validation>",
                "  </Switch>",
                "</Switches>",
                ""), writer.ToString());
        }
    }
}
