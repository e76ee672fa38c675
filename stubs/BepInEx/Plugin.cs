// Stand-in for BepInEx's plug-in base (BepInEx.BepInPlugin, BepInEx.BaseUnityPlugin, BepInEx.Paths); written for this project.
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    /// <summary>Marks a class as a plug-in and names it; the loader and the base class read it.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            // BepInEx keeps the version as System.Version; a malformed one becomes null there too.
            System.Version parsed;
            this.Version = System.Version.TryParse(Version, out parsed) ? parsed : null;
        }

        public string GUID { get; protected set; }
        public string Name { get; protected set; }
        public Version Version { get; protected set; }
    }

    /// <summary>The folders BepInEx works in; the loader (StandIn.PluginLoader) sets them.</summary>
    public static class Paths
    {
        public static string BepInExRootPath { get; internal set; }
        public static string ConfigPath { get; internal set; }
    }

    /// <summary>
    /// Base of every plug-in: a MonoBehaviour that, when constructed, reads its own [BepInPlugin]
    /// and builds its log source (named after the plug-in) and its config file
    /// (ConfigPath/GUID.cfg), as BepInEx does before Awake runs.
    /// </summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(metadata.Name);
            // The file is first written by the first Bind, as BepInEx does.
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), metadata);
        }

        protected ManualLogSource Logger { get; }

        public ConfigFile Config { get; }
    }
}
