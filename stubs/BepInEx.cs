// Stand-in for BepInEx 6 (IL2CPP), the plug-in loader: the attribute, the plug-in base class,
// its log source (lines to standard output) and the plug-in folder.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string Name { get; }
        /// <summary>
        /// GUID and Version are dropped here; BepInEx keeps both on the attribute.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) => this.Name = Name;
    }

    public static class Paths
    {
        // BepInEx/plugins under the current directory unless the host sets it.
        public static string PluginPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "plugins");
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        void Write(string level, object data) => Console.Out.WriteLine($"[{level,-7}:{SourceName}] {data}");
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        public ManualLogSource Log { get; }

        protected BasePlugin() =>
            Log = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>()?.Name ?? GetType().Name);

        public abstract void Load();
    }
}
