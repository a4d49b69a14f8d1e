// Plain stand-in for BepInEx's loader parts (BepInEx, BepInEx.Bootstrap), written from the plug-in's calls;
// not BepInEx's code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public static class Paths
    {
        private static string _root;
        private static DiskLogListener _disk;

        public static string GameRootPath { get { EnsureRoot(); return _root; } }
        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
        public static string BepInExConfigPath => Path.Combine(ConfigPath, "BepInEx.cfg");

        // Stand-in only (no part of BepInEx): the file the disk log listener writes.
        public static string LogOutputPath => Path.Combine(BepInExRootPath, "LogOutput.log");

        // Stand-in only (no part of BepInEx): the host's part names the game's folder. It lays out
        // BepInEx/config and BepInEx/plugins under it and starts writing BepInEx/LogOutput.log.
        // Without a call, the current directory is taken the first time a path is asked for.
        public static void SetRoot(string rootFolder)
        {
            _root = Path.GetFullPath(rootFolder);
            Directory.CreateDirectory(ConfigPath);
            Directory.CreateDirectory(PluginPath);
            if (_disk != null)
            {
                BepInEx.Logging.Logger.Listeners.Remove(_disk);
                _disk.Dispose();
            }
            _disk = new DiskLogListener(LogOutputPath);
            BepInEx.Logging.Logger.Listeners.Add(_disk);
        }

        private static void EnsureRoot()
        {
            if (_root == null) SetRoot(Directory.GetCurrentDirectory());
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; protected set; }
        public string Name { get; protected set; }
        public System.Version Version { get; protected set; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var v) ? v : null;
        }

        internal static BepInPlugin FromType(Type pluginType)
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(pluginType, typeof(BepInPlugin));
            if (meta == null)
                throw new ArgumentException(pluginType.FullName + " has no [BepInPlugin] attribute, so it is no plug-in.");
            return meta;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2,
        }

        public string DependencyGUID { get; protected set; }
        public DependencyFlags Flags { get; protected set; }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public IEnumerable<BepInDependency> Dependencies { get; set; } = Array.Empty<BepInDependency>();
        public BaseUnityPlugin Instance { get; set; }
        public string Location { get; set; }
        public string TypeName { get; set; }

        // Stand-in only: the info the chainloader reads from a plug-in type.
        public static PluginInfo FromType(Type pluginType)
        {
            return new PluginInfo
            {
                Metadata = BepInPlugin.FromType(pluginType),
                Dependencies = pluginType.GetCustomAttributes(typeof(BepInDependency), true).Cast<BepInDependency>().ToArray(),
                Location = pluginType.Assembly.Location,
                TypeName = pluginType.FullName,
            };
        }

        public override string ToString() => Metadata.Name + " " + Metadata.Version;
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var meta = BepInPlugin.FromType(GetType());
            if (!Bootstrap.Chainloader.PluginInfos.TryGetValue(meta.GUID, out var info) || info == null || info.Instance != null)
            {
                info = PluginInfo.FromType(GetType());
                Bootstrap.Chainloader.PluginInfos[meta.GUID] = info;
            }
            info.Instance = this;
            Info = info;
            Logger = BepInEx.Logging.Logger.CreateLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false, meta);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static GameObject ManagerObject { get; private set; }

        // Stand-in only: loads one plug-in type as the chainloader does: on the kept "BepInEx_Manager"
        // object (made once), with its PluginInfo listed before its component (and Awake) runs.
        public static BaseUnityPlugin LoadPlugin(Type pluginType)
        {
            if (ManagerObject == null)
            {
                ManagerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            }
            // Unlike the BepInEx chainloader, which skips a plug-in whose hard dependency is
            // absent and keeps only one plug-in per GUID, this stub checks neither: the listed
            // dependencies are never read, and a second type with the same GUID replaces the first
            // entry and gets its own component.
            var info = PluginInfo.FromType(pluginType);
            PluginInfos[info.Metadata.GUID] = info;
            return (BaseUnityPlugin)ManagerObject.AddComponent(pluginType);
        }
    }
}
