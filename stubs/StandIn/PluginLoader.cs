// Stand-in host part: BepInEx's chainloader (starting plug-ins) and a config manager (setting values); written for this project.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace StandIn
{
    /// <summary>Starts the [BepInPlugin] classes of an assembly as BepInEx does, sets their settings, and stops them.</summary>
    public static class PluginLoader
    {
        private static GameObject _manager;
        private static readonly List<BaseUnityPlugin> Plugins = new List<BaseUnityPlugin>();

        /// <summary>
        /// Paths under gameDir/BepInEx, then one "BepInEx_Manager" object that gets every plug-in
        /// class as a component (its constructor builds Logger and Config, then Awake runs).
        /// </summary>
        public static void Start(string gameDir, Assembly plugins)
        {
            // A second start without Quit replaces the first, as a restarted game would.
            if (_manager != null)
            {
                Quit();
            }
            Paths.BepInExRootPath = Path.Combine(Path.GetFullPath(gameDir), "BepInEx");
            Paths.ConfigPath = Path.Combine(Paths.BepInExRootPath, "config");
            Directory.CreateDirectory(Paths.ConfigPath);

            _manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(_manager);

            foreach (Type type in PluginTypes(plugins))
            {
                BepInPlugin meta = (BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInPlugin));
                string title = "[" + meta.Name + " " + meta.Version + "]";
                InternalLog.Source.LogInfo("Loading " + title);
                try
                {
                    Plugins.Add((BaseUnityPlugin)_manager.AddComponent(type));
                }
                catch (Exception e)
                {
                    // BepInEx logs a plug-in that fails to start and goes on with the others.
                    InternalLog.Source.LogError("Error loading " + title + " : " + (e.InnerException ?? e));
                }
            }
            InternalLog.Source.LogMessage("Chainloader startup complete");
        }

        /// <summary>
        /// As a config manager: "Section/Key" (split at the last '/', keys hold none) names a bound
        /// setting of a loaded plug-in; the text is parsed to its type and assigned to Value, which
        /// clamps, saves and raises SettingChanged. Prints what it did; false when nothing was set.
        /// </summary>
        public static bool Set(string sectionSlashKey, string value)
        {
            int slash = sectionSlashKey == null ? -1 : sectionSlashKey.LastIndexOf('/');
            if (slash <= 0 || slash == sectionSlashKey.Length - 1)
            {
                Console.Out.WriteLine("config: expected SECTION/KEY, got '" + sectionSlashKey + "'");
                return false;
            }
            ConfigEntryBase entry = Find(sectionSlashKey);
            if (entry != null)
            {
                object parsed;
                try
                {
                    parsed = TomlTypeConverter.ConvertToValue((value ?? "").Trim(), entry.SettingType);
                }
                catch (Exception e)
                {
                    Console.Out.WriteLine("config: '" + value + "' is not a valid " + entry.SettingType.Name
                        + " for " + sectionSlashKey + " (" + e.Message + ")");
                    return false;
                }
                entry.BoxedValue = parsed;
                Console.Out.WriteLine("config: " + sectionSlashKey + " = " + entry.GetSerializedValue());
                return true;
            }
            Console.Out.WriteLine("config: no setting " + sectionSlashKey);
            return false;
        }

        /// <summary>
        /// Whether "Section/Key" names a bound setting of a loaded plug-in; lets a host split a typed
        /// line whose section, key and value may all hold spaces.
        /// </summary>
        public static bool Has(string sectionSlashKey)
        {
            return Find(sectionSlashKey) != null;
        }

        /// <summary>The game quits: the plug-ins' object is destroyed, so their OnDestroy runs.</summary>
        public static void Quit()
        {
            if (_manager != null)
            {
                UnityEngine.Object.Destroy(_manager);
            }
            _manager = null;
            Plugins.Clear();
        }

        /// <summary>The bound entry named "Section/Key" (split at the last '/') in the loaded plug-ins, or null.</summary>
        private static ConfigEntryBase Find(string sectionSlashKey)
        {
            int slash = sectionSlashKey == null ? -1 : sectionSlashKey.LastIndexOf('/');
            if (slash <= 0 || slash == sectionSlashKey.Length - 1)
            {
                return null;
            }
            ConfigDefinition definition = new ConfigDefinition(sectionSlashKey.Substring(0, slash), sectionSlashKey.Substring(slash + 1));
            foreach (BaseUnityPlugin plugin in Plugins)
            {
                // Unity's null test: a destroyed plug-in no longer counts.
                if (plugin != null && plugin.Config.ContainsKey(definition))
                {
                    return plugin.Config[definition];
                }
            }
            return null;
        }

        private static IEnumerable<Type> PluginTypes(Assembly assembly)
        {
            return assembly.GetTypes().Where(t => t.IsClass && !t.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(t)
                && Attribute.IsDefined(t, typeof(BepInPlugin)));
        }
    }
}
