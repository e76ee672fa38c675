using System.IO;
using System.Linq;
using System.Text.Json;
using Cylavia.MeadMakeover;
using StandIn;
using UnityEngine;
using Xunit;

namespace MeadMakeover.Tests
{
    [Collection("plugin")]
    public sealed class LabTests
    {
        private const string LabOn = "[Validation]\nLabMode = true\n";

        private static bool Drawn(string part)
        {
            return ImGui.LastPass.Any(l => l.Contains(part));
        }

        private static string Stored(string key)
        {
            Player.m_localPlayer.m_customData.TryGetValue(key, out string v);
            return v;
        }

        private static void Click(string label)
        {
            ImGui.Click(label);
            Frames.Step();
        }

        [Fact]
        public void LabWindowVerdictsToolsHideAndScreenshot()
        {
            using (var host = new PluginHost(LabOn))
            {
                World.Host("Astrid");
                Frames.Step();
                Assert.True(Drawn("window: Mead Makeover VALIDATION LAB"));
                Assert.True(Drawn("STEP 1 / 28   [C1]"));

                // The player runs: Sample notes it, and the verdict carries it as evidence.
                Player.m_localPlayer.m_running = true;
                Player.m_localPlayer.m_currentVel = new Vector3(0f, 0f, 6f);
                Frames.Step();
                ImGui.Type("looks \"fine\" \\ ok");
                Click("PASS");
                string dir = Path.Combine(host.Dir, "BepInEx", "MeadMakeover", "validation");
                string[] lines = File.ReadAllLines(Path.Combine(dir, "verdicts.jsonl"));
                Assert.Single(lines);
                JsonElement v = JsonDocument.Parse(lines[0]).RootElement;
                Assert.Equal("C1", v.GetProperty("item").GetString());
                Assert.Equal("PASS", v.GetProperty("verdict").GetString());
                Assert.Equal("looks \"fine\" \\ ok", v.GetProperty("note").GetString());
                Assert.Equal("Run", v.GetProperty("seen")[0].GetString());
                Assert.Equal(JsonValueKind.Null, v.GetProperty("footGapCm")[0].ValueKind);
                Frames.Step();
                Assert.True(Drawn("STEP 2 / 28   [C2]"));
                Assert.Contains(Directory.GetFiles(dir, "session_*.log"), f => File.ReadAllText(f).Contains("VERDICT C1 PASS"));

                Click("All max (+)");
                Assert.Equal("v1:40,60,60,60,60,40,40,40,40,40,50,40", Stored("cylavia.body.v1"));

                Frames.Press(KeyCode.F8);
                Frames.Step();
                Assert.Empty(ImGui.LastPass);
                Frames.Press(KeyCode.F8);
                Frames.Step();
                Assert.True(Drawn("window: Mead Makeover VALIDATION LAB"));

                Frames.Press(KeyCode.F9);
                Frames.Step();
                Assert.Empty(ImGui.LastPass);
                string shot = Directory.GetFiles(Path.Combine(dir, "shots"), "*.png").Single();
                Assert.Equal(0x89, File.ReadAllBytes(shot)[0]);
                Frames.Run(2);
                Assert.True(Drawn("window: Mead Makeover VALIDATION LAB"));
            }
        }

        [Fact]
        public void StepsStayInRangeAndToolsReplaceOnlyTheirPart()
        {
            using (var host = new PluginHost(LabOn))
            {
                World.Host("Astrid");
                Frames.Step();
                Click("< prev");
                Frames.Step();
                Assert.True(Drawn("STEP 1 / 28"));
                Click("W18");
                Click("PASS");
                Click("next >");
                Frames.Step();
                Assert.True(Drawn("STEP 28 / 28   [W18]  Other player sees you (optional)   (PASS)"));

                // The third eye swatch, then body and shape tools: each keeps what the others stored.
                Click("#3");
                Click("All max (-)");
                Click("Both DIAG +");
                Assert.Equal("v1:2A1C14", Stored("cylavia.eyes.v1"));
                Assert.Equal("v1:-30,-60,-60,-60,-60,-40,-40,-40,-40,-40,-50,-30", Stored("cylavia.body.v1"));
                Assert.Equal("v1:40,40", Stored("cylavia.shape.v1"));
                Click("vanilla");
                Assert.Null(Stored("cylavia.eyes.v1"));
                Assert.NotNull(Stored("cylavia.body.v1"));
            }
        }

        [Fact]
        public void TestKitSplitsStacksAndStopsWhenTheInventoryIsFull()
        {
            using (var host = new PluginHost(LabOn))
            {
                World.Host("Astrid");
                Frames.Step();
                Click("Give test kit");
                var items = Player.m_localPlayer.GetInventory().GetAllItems();
                Assert.Equal(new[] { 50, 50 }, items.Where(i => i.m_shared.m_name == "Wood").Select(i => i.m_stack));
                Assert.Equal(7, items.Count);
                for (int i = 0; i < 4; i++) Click("Give test kit");
                Assert.Equal(32, items.Count);
                Assert.True(host.Logged("test kit: added 4 stacks (INVENTORY FULL, stopped early)"));
                Assert.True(host.Logged("missing: [ArmorTrollLeatherChest"));
            }
        }
    }
}
