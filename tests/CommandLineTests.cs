/*
 * Starts the built compiler under mono as a separate process and checks the files and console text
 * it leaves behind. xUnit makes a new instance for each test, so every test gets its own random
 * folder under the temp path, and Dispose deletes it with its contents. Each run gets the folder
 * as its working directory, so the relative file names in the arguments resolve inside it.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

public class CommandLineTests : IDisposable
{
    readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

    public void Dispose() => Directory.Delete(folder, true);

    // Starts the program as its users do, "mono BasicIC10Compiler.exe compile ...", in the test's
    // folder, and returns what it wrote to the console.
    string Start(params string[] args)
    {
        string program = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BasicIC10Compiler.exe");
        ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + program + "\" " + string.Join(" ", args))
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = folder
        };
        // Points the XDG config location at the test folder, so anything the program looks up or
        // writes there stays inside this test's folder.
        info.EnvironmentVariables["XDG_CONFIG_HOME"] = folder;
        using (Process process = Process.Start(info))
        {
            // Standard output is read to its end first, then standard error, and the two are
            // joined in that order, so the returned text does not keep how they were interleaved.
            string console = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
            // Sixty seconds is allowed; a run that is still going by then fails the test.
            Assert.True(process.WaitForExit(60000), "the program did not quit");
            return console;
        }
    }

    string Read(string name) => File.ReadAllText(Path.Combine(folder, name));

    [Fact]
    public void CompileWritesCodeAndMessagesThenQuits()
    {
        File.WriteAllText(Path.Combine(folder, "prog.bas"), "VAR a = 1\nd0.Setting = a\nyield()");

        Start("compile", "-input", "prog.bas", "-output", "prog.ic10", "-error", "errors.txt");

        // The three source lines give three instructions, then the compiler adds "j 0" as the loop
        // back to the start, then a footer whose date and time are matched by pattern. The warning
        // in the error file is the reason for that added jump.
        Assert.Matches("^move r0 1\ns d0 Setting r0\nyield\nj 0\n# Compiled at \\d{4}-\\d\\d-\\d\\d \\d\\d:\\d\\d by Synenix's Basic10.\n$", Read("prog.ic10"));
        Assert.Equal("WARNING : Optimizer: No main loop identified. We will force the loop from the begining to end of the code.\n", Read("errors.txt"));
    }

    [Fact]
    public void CompileReportsMissingArgumentsAndBadInput()
    {
        File.WriteAllText(Path.Combine(folder, "empty.bas"), "");

        // Each of these runs leaves out or breaks one thing: no -input, no -output, a missing
        // input file, an empty input file, and finally no -error.
        Start("compile", "-output", "a.ic10", "-error", "e1.txt");
        Start("compile", "-input", "empty.bas", "-error", "e2.txt");
        Start("compile", "-input", "missing.bas", "-output", "a.ic10", "-error", "e3.txt");
        Start("compile", "-input", "empty.bas", "-output", "a.ic10", "-error", "e4.txt");
        // With no -error file given, that complaint can only reach the console, so its text is
        // returned and checked there.
        string console = Start("compile", "-input", "empty.bas", "-output", "a.ic10");

        Assert.Equal("Input file path must be defined using '-input file_path' !", Read("e1.txt"));
        Assert.Equal("Output file path must be defined using '-output file_path' !", Read("e2.txt"));
        // Only the start is checked; the rest of that message comes from the read failure.
        Assert.StartsWith("Impossible to read the provided input file 'missing.bas' : ", Read("e3.txt"));
        Assert.Equal("Input file 'empty.bas' is empty !", Read("e4.txt"));
        Assert.Contains("Error output must be defined using '-error file_path' !", console);
        // None of the failed runs may leave an output file behind.
        Assert.False(File.Exists(Path.Combine(folder, "a.ic10")));
    }
}
