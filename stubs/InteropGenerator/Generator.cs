// Stand-in for Il2CppInterop.Generator and Il2CppInterop.Common (not served by NuGet). A plain stand-in: the real
// generator would outgrow its caller. It keeps the calls the driver makes (options, Create, AddLogger,
// AddInteropAssemblyGenerator, Run), logs through the logger it was given and writes one output assembly per
// source assembly into the output folder: an empty assembly with the source's name and version.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using AsmResolver.DotNet;
using Microsoft.Extensions.Logging;

namespace Il2CppInterop.Common
{
    public static class Logger
    {
        public static ILogger? Instance { get; set; }

        internal static void Info(string text) => Instance?.LogInformation("{Text}", text);
    }
}

namespace Il2CppInterop.Generator
{
    using Il2CppInterop.Common;

    public sealed class GeneratorOptions
    {
        public List<AssemblyDefinition> Source { get; set; } = new();
        public string OutputDir { get; set; } = "";
        public string? UnityBaseLibsDir { get; set; }
        public string? GameAssemblyPath { get; set; }
    }

    public sealed class Il2CppInteropGenerator
    {
        private readonly List<Action<GeneratorOptions>> _runners = new();

        public GeneratorOptions Options { get; }

        private Il2CppInteropGenerator(GeneratorOptions options) => Options = options;

        public static Il2CppInteropGenerator Create(GeneratorOptions options) => new(options);

        public Il2CppInteropGenerator AddLogger(ILogger logger)
        {
            Logger.Instance = logger;
            return this;
        }

        public Il2CppInteropGenerator AddRunner(Action<GeneratorOptions> runner)
        {
            _runners.Add(runner);
            return this;
        }

        public void Run()
        {
            foreach (var runner in _runners)
                runner(Options);
        }
    }
}

namespace Il2CppInterop.Generator.Runners
{
    using Il2CppInterop.Common;

    public static class InteropAssemblyGenerator
    {
        public static Il2CppInteropGenerator AddInteropAssemblyGenerator(this Il2CppInteropGenerator generator)
            => generator.AddRunner(Generate);

        private static void Generate(GeneratorOptions options)
        {
            Logger.Info("Generating interop assemblies for " + options.Source.Count + " dummy assemblies"
                        + (options.UnityBaseLibsDir != null ? " with Unity libraries from " + options.UnityBaseLibsDir : ""));
            foreach (var source in options.Source)
            {
                var name = new AssemblyName(source.Name) { Version = source.Version };
                var builder = new PersistedAssemblyBuilder(name, typeof(object).Assembly);
                builder.DefineDynamicModule(source.Name);
                string path = Path.Combine(options.OutputDir, source.Name + ".dll");
                builder.Save(path);
                Logger.Info("Wrote " + path);
            }
        }
    }
}
