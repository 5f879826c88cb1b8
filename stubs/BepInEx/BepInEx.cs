// Stand-in for BepInEx (BepInEx.Core and BepInEx.Unity.IL2CPP): the plug-in attribute, the IL2CPP plug-in base
// class with its log source, Paths, and the Configuration namespace. The loader itself is the example host, which
// creates the plug-in and calls Load(). Log lines go to the console as "[Level  :Source] text".
using System;
using System.IO;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }

        public string Name { get; }

        public string Version { get; }
    }

    public static class Paths
    {
        /// <summary>The BepInEx folder of the game. The host sets it before loading plug-ins.</summary>
        public static string BepInExRootPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx");
    }
}

namespace BepInEx.Logging
{
    /// <summary>A named log source. Safe to use from any thread: each call writes one whole line.</summary>
    public class ManualLogSource
    {
        private static readonly object s_gate = new object();
        private readonly string _sourceName;

        public ManualLogSource(string sourceName)
        {
            _sourceName = sourceName ?? "";
        }

        public void LogInfo(object data) => Write("Info", data);

        public void LogWarning(object data) => Write("Warning", data);

        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data)
        {
            string line = "[" + level.PadRight(7) + ":" + _sourceName.PadLeft(10) + "] " + (data?.ToString() ?? "null");
            lock (s_gate) Console.Out.WriteLine(line);
        }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    using BepInEx.Logging;

    /// <summary>Base of an IL2CPP plug-in. Its log source is named after the plug-in's BepInPlugin Name.</summary>
    public abstract class BasePlugin
    {
        protected BasePlugin()
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Log = new ManualLogSource(meta?.Name ?? GetType().Name);
        }

        public ManualLogSource Log { get; }

        public abstract void Load();
    }
}

namespace BepInEx.Configuration
{
    /// <summary>Not used by the plug-in beyond its namespace import.</summary>
    public class ConfigFile
    {
    }
}
