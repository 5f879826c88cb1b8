/*
 * Runs the interop generator driver as a separate dotnet process and checks its exit code and the
 * JSON summary it prints as the last line of standard output. Each test gets fresh temporary
 * folders from NewDir. It builds a dummy folder by copying the assemblies that define given types,
 * and passes the build's probe folder so the driver can find the generator. One test covers a
 * successful run whose count includes only that run's files. The other covers four failures: a
 * missing option, an empty dummy folder, a probe folder without the generator, and a file named
 * .dll that is not an assembly.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using Xunit;

namespace Tests.Driver;

// The interop generator driver run as a process, the way its user runs it.
public class DriverTests
{
    /// <summary>
    /// The configuration folder is the parent of the test's own output folder (for example Debug
    /// from bin/Debug/net10.0), so the driver and stub paths follow the configuration the tests
    /// were built in.
    /// </summary>
    private static readonly string BuildDir = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name + "/net10.0";
    private static readonly string Root = FindRoot();
    private static readonly string Probe = Path.Combine(Root, "stubs/InteropGenerator/bin", BuildDir);

    /// <summary>
    /// Walks up from the test output folder until it reaches the folder that holds the solution
    /// file.
    /// </summary>
    private static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "ZenraNo.sln"))) dir = dir.Parent!;
        return dir.FullName;
    }

    private static string NewDir(string name)
    {
        // The GUID parent folder gives every call its own directory, so repeated leaf names such
        // as "out" or "libs" never meet across calls or tests.
        string dir = Path.Combine(Path.GetTempPath(), "driver-test-" + Guid.NewGuid().ToString("N"), name);
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// Starts the driver dll from the same configuration and redirects only stdout. It reads all of
    /// stdout before WaitForExit, so the child cannot stall on a full pipe.
    /// </summary>
    private static (int Code, JsonElement Summary) Run(params string[] args)
    {
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        psi.ArgumentList.Add(Path.Combine(Root, "InteropDriver/bin", BuildDir, "InteropDriver.dll"));
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        // Only the last non-empty line is the summary, and any earlier progress lines are ignored.
        // If there is no output at all, Last throws.
        string last = output.Split('\n', StringSplitOptions.RemoveEmptyEntries).Last();
        // Clone copies the element so it stays usable apart from the parsed document.
        return (p.ExitCode, JsonDocument.Parse(last).RootElement.Clone());
    }

    /// <summary>
    /// Copies each type's assembly file into one new folder. File.Copy does not overwrite, so two
    /// types from the same assembly would make it throw.
    /// </summary>
    private static string Dummies(params Type[] from)
    {
        string dir = NewDir("dummy");
        foreach (var t in from) File.Copy(t.Assembly.Location, Path.Combine(dir, Path.GetFileName(t.Assembly.Location)));
        return dir;
    }

    [Fact]
    public void WritesOneAssemblyPerDummyAndCountsOnlyThisRunsFiles()
    {
        string output = NewDir("out"), libs = NewDir("libs");
        var (code, summary) = Run("--dummy", Dummies(typeof(Assert), typeof(FactAttribute), typeof(Xunit.Abstractions.ITest)),
                                  "--unity-libs", libs, "--out", output, "--probe", Probe);
        // Three xunit assemblies give three outputs, both in the summary and on disk.
        Assert.Equal(0, code);
        Assert.True(summary.GetProperty("ok").GetBoolean());
        Assert.Equal(3, summary.GetProperty("producedAssemblies").GetInt32());
        Assert.Equal(3, Directory.GetFiles(output, "*.dll").Length);

        // A second run into the same folder reports its own two files, not the three already there.
        (code, summary) = Run("--dummy", Dummies(typeof(Assert), typeof(FactAttribute)),
                              "--unity-libs", libs, "--out", output, "--probe", Probe);
        Assert.Equal(0, code);
        Assert.Equal(2, summary.GetProperty("producedAssemblies").GetInt32());
    }

    [Fact]
    public void ErrorsExitWithTheirCodes()
    {
        string output = NewDir("out"), libs = NewDir("libs"), dummy = Dummies(typeof(Assert));

        // Leaving out --unity-libs is a usage error with exit code 2.
        var (code, summary) = Run("--dummy", dummy, "--out", output, "--probe", Probe);
        Assert.Equal(2, code);
        Assert.StartsWith("usage:", summary.GetProperty("error").GetString());

        (code, summary) = Run("--dummy", NewDir("empty"), "--unity-libs", libs, "--out", output, "--probe", Probe);
        Assert.Equal(3, code);

        (code, summary) = Run("--dummy", dummy, "--unity-libs", libs, "--out", output, "--probe", NewDir("noprobe"));
        Assert.Equal(1, code);
        Assert.Contains("Il2CppInterop.Generator", summary.GetProperty("error").GetString());

        string bad = NewDir("bad");
        // Text saved under a .dll name makes image loading fail, which is reported as
        // BadImageFormatException with code 1.
        File.WriteAllText(Path.Combine(bad, "notes.dll"), "not an assembly");
        (code, summary) = Run("--dummy", bad, "--unity-libs", libs, "--out", output, "--probe", Probe);
        Assert.Equal(1, code);
        Assert.StartsWith("BadImageFormatException", summary.GetProperty("error").GetString());
    }
}
