// Stand-in for the mod loader's plug-in types (BaseUnityPlugin, the BepInPlugin / BepInDependency attributes,
// PluginInfo, Paths), written from the mod's calls; not the loader's code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out Version parsed) ? parsed : null;
        }

        public string GUID { get; }

        public string Name { get; }

        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; }

        public DependencyFlags Flags { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }

        public IEnumerable<BepInDependency> Dependencies { get; internal set; } = Array.Empty<BepInDependency>();

        public BaseUnityPlugin Instance { get; internal set; }

        public string Location { get; internal set; }

        public string TypeName { get; internal set; }

        internal static PluginInfo For(Type type)
        {
            return new PluginInfo
            {
                Metadata = (BepInPlugin)GetCustomAttribute(type, typeof(BepInPlugin)),
                Dependencies = type.GetCustomAttributes(typeof(BepInDependency), true).Cast<BepInDependency>().ToArray(),
                Location = type.Assembly.Location,
                TypeName = type.FullName
            };
        }

        static Attribute GetCustomAttribute(Type type, Type attribute) => (Attribute)type.GetCustomAttributes(attribute, true).FirstOrDefault();

        public override string ToString() => Metadata == null ? TypeName : Metadata.Name + " " + Metadata.Version;
    }

    public static class Paths
    {
        /// <summary>
        /// This stub lets anyone set the path and defaults it to BepInEx/config under the working
        /// directory. In BepInEx the loader sets it from its own install folder, and the setter is
        /// not public.
        /// </summary>
        public static string ConfigPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }

    /// <summary>
    /// A plug-in: a MonoBehaviour with a log named after it and a config file named after its GUID. Its
    /// metadata comes from its BepInPlugin attribute (and from Chainloader.PluginInfos when the loader made it).
    /// </summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            Type type = GetType();
            PluginInfo info = PluginInfo.For(type);
            if (info.Metadata == null)
                throw new InvalidOperationException("Plugin type " + type.FullName + " has no BepInPlugin attribute.");
            if (Chainloader.PluginInfos.TryGetValue(info.Metadata.GUID, out PluginInfo loaded) && loaded.TypeName == type.FullName && loaded.Instance == null)
                info = loaded;
            info.Instance = this;
            Info = info;
            Logger = new ManualLogSource(info.Metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.Metadata.GUID + ".cfg"), false, info.Metadata);
        }

        public PluginInfo Info { get; }

        public ManualLogSource Logger { get; }

        public ConfigFile Config { get; }
    }
}
