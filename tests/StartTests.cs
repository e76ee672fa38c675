/*
 * Starts the plugin host twice: first with defaults, expecting the client role logged, seven hooks
 * reported and a config holding every listed section; then with that config's Enabled switched
 * off, expecting a disabled notice, no hooks and a null Runtime.
 */
using System.IO;
using System.Linq;
using StandIn;
using Xunit;

namespace MeadMakeover.Tests
{
    [Collection("plugin")]
    public sealed class StartTests
    {
        [Fact]
        public void StartsWritesConfigLogsRoleAndInstallsHooks()
        {
            // Declared outside the first using so its text survives for the second host.
            string cfg;
            using (var host = new PluginHost())
            {
                Assert.True(host.Logged("Mead Makeover 1.0.0: client"));
                Assert.Equal(7, Logs.Lines.Count(l => l.Contains("hook ok")));
                cfg = File.ReadAllText(host.ConfigPath);
                foreach (string section in new[] { "General", "Exposure", "Shape", "ShapeMask", "Range Policy",
                    "Range Policy - Custom Limits", "Service", "Validation", "EyePaint" })
                    Assert.Contains("[" + section + "]", cfg);
            }
            // Only the Enabled flag differs from the config the first run wrote.
            using (var host = new PluginHost(cfg.Replace("Enabled = true", "Enabled = false")))
            {
                Assert.True(host.Logged("disabled in configuration"));
                Assert.False(host.Logged("hook ok"));
                Assert.Null(Cylavia.MeadMakeover.MeadMakeoverPlugin.Runtime);
            }
        }
    }
}
