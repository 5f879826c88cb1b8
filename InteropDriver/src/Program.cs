using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Text.Json;
using AsmResolver.DotNet;
using Il2CppInterop.Common;
using Il2CppInterop.Generator;
using Il2CppInterop.Generator.Runners;
using Microsoft.Extensions.Logging;

// Standalone interop generator driver. Runs the generator's
// dummy-DLLs -> interop pipeline step against the game's
// IL2CPP dummy assemblies and writes the interop assemblies to the output folder.
// Usage:
//   Exe --dummy <dir> --unity-libs <dir> --out <dir> --probe <dir>[;<dir>...]
// Prints a single JSON summary line with the result.
internal class Program
{
    private static int Main(string[] args)
    {
        static string? Arg(string[] a, string name)
        {
            // Flags are matched by exact string anywhere in args; a flag given as the last
            // argument yields null, and only the first occurrence counts.
            var i = Array.IndexOf(a, name);
            return i >= 0 && i + 1 < a.Length ? a[i + 1] : null;
        }
        var dummy = Arg(args, "--dummy");
        var libs  = Arg(args, "--unity-libs");
        var output = Arg(args, "--out");
        // Empty entries are dropped, so "--probe ;" or a missing flag leaves zero folders and
        // fails the usage check.
        var probe = (Arg(args, "--probe") ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries);
        if (dummy == null || libs == null || output == null || probe.Length == 0)
        {
            Console.WriteLine(JsonSerializer.Serialize(new { ok = false,
                error = "usage: --dummy <dir> --unity-libs <dir> --out <dir> --probe <dir>" }));
            return 2;
        }

        // Assembly references resolve from the --probe folders.
        AssemblyLoadContext.Default.Resolving += (ctx, name) =>
        {
            foreach (var dir in probe)
            {
                var path = Path.Combine(dir, name.Name + ".dll");
                if (File.Exists(path))
                    return ctx.LoadFromAssemblyPath(Path.GetFullPath(path));
            }
            // Null lets the load fail normally, surfacing as a FileNotFoundException in the catch
            // below.
            return null;
        };

        try
        {
            return GenerateInterop(dummy, libs, output);
        }
        catch (Exception e)
        {
            Console.WriteLine(JsonSerializer.Serialize(new { ok = false,
                error = e.GetType().Name + ": " + e.Message }));
            return 1;
        }
    }

    internal static int GenerateInterop(string dummy, string libs, string output)
    {
        var sw = Stopwatch.StartNew();
        var dlls = Directory.GetFiles(dummy, "*.dll");
        if (dlls.Length == 0)
        {
            Console.WriteLine(JsonSerializer.Serialize(new { ok = false,
                error = "no dummy assemblies in " + dummy }));
            return 3;
        }
        var source = dlls.Select(f => AssemblyDefinition.FromFile(f)).ToList();

        Directory.CreateDirectory(output);
        // Files already in the output folder, with their write times, so only this run's files are counted.
        var earlier = Directory.GetFiles(output, "*.dll").ToDictionary(f => f, File.GetLastWriteTimeUtc);
        var opts = new GeneratorOptions
        {
            Source = source,
            OutputDir = output,
            UnityBaseLibsDir = Directory.Exists(libs) ? libs : null,
            GameAssemblyPath = null,
        };

        using var lf = LoggerFactory.Create(b => b.AddProvider(new ConsoleLoggerProvider()));
        var gen = Il2CppInteropGenerator.Create(opts).AddLogger(lf.CreateLogger("gen"));
        gen.AddInteropAssemblyGenerator();
        gen.Run();

        // Counts the DLLs this run wrote: new files, or files rewritten since the run began. Files
        // left from an earlier run are not counted.
        int produced = Directory.GetFiles(output, "*.dll")
            .Count(f => !earlier.TryGetValue(f, out var t) || File.GetLastWriteTimeUtc(f) != t);
        Console.WriteLine(JsonSerializer.Serialize(new
        {
            ok = produced > 0,
            producedAssemblies = produced,
            seconds = Math.Round(sw.Elapsed.TotalSeconds, 1),
        }));
        // Exit codes: 0 success, 1 exception, 2 bad usage, 3 empty dummy folder, 4 nothing
        // produced.
        return produced > 0 ? 0 : 4;
    }
}

internal sealed class ConsoleLoggerProvider : ILoggerProvider
{
    public ILogger CreateLogger(string categoryName) => new ConsoleLogger();
    public void Dispose() { }
}

internal sealed class ConsoleLogger : ILogger
{
    public IDisposable BeginScope<TState>(TState state) => null!;
    /// <summary>
    /// Trace and Debug messages are filtered out; Information and above reach the console.
    /// </summary>
    public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Information;

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception,
                            Func<TState, Exception, string> formatter)
    {
        // Log lines share stdout with the JSON summary, so consumers should parse only the final
        // line.
        Console.WriteLine($"[{logLevel}] {formatter(state, exception)}" +
            (exception != null ? " :: " + exception.GetType().Name + ": " + exception.Message : ""));
    }
}
