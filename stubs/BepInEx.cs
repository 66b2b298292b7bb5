// Stand-in for BepInEx 6 (BepInEx.Core and BepInEx.Unity.IL2CPP), which loads the plug-in in the
// game: only the attribute, the plug-in base class and the log that src/ uses.
using System;
using System.Reflection;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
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
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        // Writes the line to the console under the source's name, as BepInEx's console does.
        public void LogInfo(object data)
        {
            Console.WriteLine($"[Info   :{SourceName}] {data}");
        }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        // The log is named after the plug-in's [BepInPlugin] name.
        protected BasePlugin()
        {
            Log = new Logging.ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>().Name);
        }

        public Logging.ManualLogSource Log { get; }

        public abstract void Load();
    }
}
