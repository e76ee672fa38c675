using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Cylavia.MeadMakeover;
using HarmonyLib;
using StandIn;
using Xunit;

namespace MeadMakeover.Tests
{
    /// <summary>The plug-in keeps its state in statics, so tests that start it run one after another.</summary>
    [CollectionDefinition("plugin", DisableParallelization = true)]
    public sealed class PluginCollection
    {
    }

    /// <summary>
    /// Starts the plug-in in the stand-in host as the example does: BepInEx loads it from its
    /// assembly in a fresh game folder, then the start screen runs a few frames.
    /// </summary>
    internal sealed class PluginHost : IDisposable
    {
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "meadmakeover-" + Guid.NewGuid().ToString("N"));

        public PluginHost(string savedConfig = null)
        {
            Directory.CreateDirectory(Dir);
            if (savedConfig != null)
            {
                Directory.CreateDirectory(Path.Combine(Dir, "BepInEx", "config"));
                File.WriteAllText(ConfigPath, savedConfig);
            }
            Frames.Reset();
            Logs.Clear();
            PluginLoader.Start(Dir, typeof(MeadMakeoverPlugin).Assembly);
            World.Boot();
            Frames.Run(2);
        }

        public string ConfigPath
        {
            get { return Path.Combine(Dir, "BepInEx", "config", MeadMakeoverPlugin.PluginGuid + ".cfg"); }
        }

        public bool Logged(string part)
        {
            return Logs.Lines.Any(l => l.Contains(part));
        }

        /// <summary>A process ends here in the game; in one test process the patches and statics must go.</summary>
        public void Dispose()
        {
            PluginLoader.Quit();
            new Harmony(MeadMakeoverPlugin.PluginGuid).UnpatchAll(MeadMakeoverPlugin.PluginGuid);
            MeadMakeoverPlugin.Runtime = null;
            // The used-grant ledger outlives a start, while the next start's authorizer numbers its grants from 1 again.
            foreach (string f in new[] { "_consumed", "_order" })
            {
                object set = typeof(GrantLedger).GetField(f, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(MeadMakeoverPlugin.Ledger);
                set.GetType().GetMethod("Clear").Invoke(set, null);
            }
            Frames.Reset();
            World.Output.Clear();
            ImGui.Clear();
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }
    }
}
