/*
 * Runs the program's entry point with command-line arguments and captures what it prints. It
 * checks the help output and the refusal to convert without a licence. Through reflection on
 * CliHandler, it also checks how overwriting skips outputs that are themselves inputs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using NXConverter.Services;
using Xunit;

namespace NXConverter.Tests;

/// <summary>
/// The command line is reached as the program reaches it: through its entry point with arguments.
/// </summary>
public class CliTests
{
    /// <summary>
    /// Console.Out is swapped for a StringWriter during the call and restored in finally, even if
    /// the entry point throws. The argument array is passed as the entry point's single parameter,
    /// and its return value is read as the exit code.
    /// </summary>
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
        // The directory still holds only the input, so the refused conversion created no output
        // file.
        Assert.Equal(new[] { input }, Directory.GetFiles(dir));
    }

    /// <summary>
    /// Behind the licence check, as Run hands each input to ProcessSingleFile with -y: an output that
    /// is another input is skipped, so neither is overwritten, while another existing output is replaced.
    /// </summary>
    [Fact]
    public void With_overwrite_an_output_that_is_also_an_input_is_skipped()
    {
        var dir = TestSetup.TempDir();
        string aDat = Path.Combine(dir, "a.dat"), aXlsx = Path.Combine(dir, "a.xlsx"), bDat = Path.Combine(dir, "b.dat"), bXlsx = Path.Combine(dir, "b.xlsx");
        // a.xlsx is made from a different row, so its bytes would change if it were ever rewritten
        // from the current a.dat.
        File.WriteAllText(aDat, ConverterTests.SampleDat.Replace("EM_10", "XL_10"));
        File.WriteAllBytes(aXlsx, new DatConverter().Convert(aDat));
        File.WriteAllText(aDat, ConverterTests.SampleDat);
        File.WriteAllText(bDat, ConverterTests.SampleDat);
        File.WriteAllText(bXlsx, "old");
        var before = File.ReadAllBytes(aXlsx);
        var inputs = new List<string> { aDat, aXlsx, bDat };
        var cli = new CliHandler();
        // Set as -y would set it, so existing outputs are overwritten without asking.
        typeof(CliHandler).GetField("_forceOverwrite", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(cli, true);
        var process = typeof(CliHandler).GetMethod("ProcessSingleFile", BindingFlags.NonPublic | BindingFlags.Instance)!;

        // a.dat would write a.xlsx and a.xlsx would write a.dat; both are inputs, so both return
        // false. b.dat writes b.xlsx, which is not an input, so it returns true.
        Assert.Equal(new[] { false, false, true }, inputs.ConvertAll(p => ((Task<bool>)process.Invoke(cli, new object[] { p, false, inputs })!).Result));
        Assert.Equal(ConverterTests.SampleDat, File.ReadAllText(aDat));
        Assert.Equal(before, File.ReadAllBytes(aXlsx));
        Assert.NotEqual("old", File.ReadAllText(bXlsx));
    }
}
