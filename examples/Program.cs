/*
 * Registers three typed switches, parses the process arguments against them, then prints the
 * parsed values followed by a description of every registered switch.
 */
using System;
using Common.CommandLine;
using Common.Patterns.Describable;

// Parses its own command line, e.g. /name:world /count:3 /loud:true, and prints what it got.
class Program
{
    static int Main(string[] args)
    {
        var registrar = new CommandLineSwitchRegistrar();
        var name = registrar.Register(new SwitchString("name", SwitchUsage.Required, null, "Who to greet", new[] { "who" }));
        var count = registrar.Register(new SwitchInt("count", SwitchUsage.Optional, 1, "How many times", null));
        var loud = registrar.Register(new SwitchBool("loud", SwitchUsage.Optional, false, "Say it louder", new[] { "l" }));

        // Any exception from parsing ends the program with exit code 1, with only its message on
        // standard error and no values printed.
        try
        {
            registrar.Parse(args);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex.Message);
            return 1;
        }

        Console.WriteLine("name={0} count={1} loud={2}", name.Value, count.Value, loud.Value);
        var writer = new DescriptionWriter("Switches");
        registrar.Describe(writer);
        Console.Write(writer);
        return 0;
    }
}
