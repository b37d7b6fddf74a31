// Stand-in for the BepInEx plugin API, which no registry here serves. It holds only the members
// the Valheim plugin uses; whatever hosts the plugin (stubs/valheim_server) sets
// Paths.BepInExRootPath, creates the plugin and calls its Awake.
using System;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version) { Name = name; }

        public string Name { get; private set; }
    }

    public class PluginInfo
    {
        // Path of the plugin's assembly.
        public string Location { get; internal set; }
    }

    public abstract class BaseUnityPlugin
    {
        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(meta != null ? meta.Name : GetType().Name);
            Info = new PluginInfo { Location = GetType().Assembly.Location };
        }

        protected ManualLogSource Logger { get; private set; }

        public PluginInfo Info { get; private set; }
    }

    public static class Paths
    {
        // Set by the host before it loads plugins.
        public static string BepInExRootPath { get; set; }
    }
}

namespace BepInEx.Logging
{
    // Writes each line to the console with its level and source.
    public class ManualLogSource
    {
        private readonly string _source;

        public ManualLogSource(string source) { _source = source; }

        public void LogInfo(object data) { Write("Info", data); }
        public void LogWarning(object data) { Write("Warning", data); }
        public void LogError(object data) { Write("Error", data); }

        private void Write(string level, object data)
        {
            Console.WriteLine("[" + level.PadRight(7) + ":" + _source + "] " + data);
        }
    }
}
