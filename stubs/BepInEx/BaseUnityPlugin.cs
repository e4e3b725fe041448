// Stand-in for BepInEx (plug-in base class, attributes, paths): a plain replacement so the plug-in's code runs here; not the real library.
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx {
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }

        public BepInPlugin(string guid, string name, string version) {
            GUID = guid;
            Name = name;
            Version = version;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute {
        public string DependencyGUID { get; }

        public BepInDependency(string dependencyGUID) {
            DependencyGUID = dependencyGUID;
        }
    }

    public static class Paths {
        // The folder of the .cfg files; the host sets it before loading the plug-in.
        public static string ConfigPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "config");
    }

    // Config and Logger are made on first use from the [BepInPlugin] attribute of the runtime type,
    // so the subclass's Awake can use them.
    public abstract class BaseUnityPlugin : MonoBehaviour {
        private ConfigFile _config;
        private ManualLogSource _logger;

        public BepInPlugin Info => (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));

        public ConfigFile Config => _config ??= new ConfigFile(Path.Combine(Paths.ConfigPath, Info.GUID + ".cfg"), false, Info);

        protected ManualLogSource Logger => _logger ??= new ManualLogSource(Info.Name);
    }
}
