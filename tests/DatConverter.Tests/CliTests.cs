using System;
using System.IO;
using Xunit;

namespace NXConverter.Tests;

/// <summary>
/// The command line is reached as the program reaches it: through its entry point with arguments.
/// </summary>
public class CliTests
{
    private static (int ExitCode, string Output) RunProgram(params string[] args)
    {
        var original = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try {
            var exitCode = (int)typeof(App).Assembly.EntryPoint!.Invoke(null, new object[] { args })!;
            return (exitCode, output.ToString());
        }
        finally { Console.SetOut(original); }
    }

    [Fact]
    public void Help_prints_the_usage_and_exits_0_without_a_licence()
    {
        var (exitCode, output) = RunProgram("-h");

        Assert.Equal(0, exitCode);
        Assert.Contains("Usage: DatConverter.exe [input] [options]", output);
        Assert.Contains("-o, --output <p>", output);
    }

    [Fact]
    public void A_conversion_without_a_licence_exits_1_and_writes_nothing()
    {
        var dir = TestSetup.TempDir();
        var input = Path.Combine(dir, "tools.dat");
        File.WriteAllText(input, ConverterTests.SampleDat);

        var (exitCode, output) = RunProgram(input, "-y");

        Assert.Equal(1, exitCode);
        Assert.Contains("[LICENSE] Invalid or missing license.", output);
        Assert.Equal(new[] { input }, Directory.GetFiles(dir));
    }
}
