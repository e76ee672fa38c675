// The host's part: starts BepInEx (stand-in) in the current directory, which loads the plug-in
// from MeadMakeover.dll as it loads any plug-in, builds the game's start screen (stand-in) and runs
// frames, then takes one typed line at a time (see README.md for the commands).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using StandIn;
using UnityEngine;

internal static class Program
{
    private static Assembly _plugin;

    private static int Main()
    {
        _plugin = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "MeadMakeover.dll"));
        PluginLoader.Start(Directory.GetCurrentDirectory(), _plugin);
        World.Boot();
        Frames.Run(2);
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                continue;
            Console.WriteLine("> " + line);
            if (line == "quit")
                break;
            try
            {
                Run(line);
            }
            catch (Exception e)
            {
                Console.WriteLine("error: " + e.Message);
            }
        }
        PluginLoader.Quit();
        return 0;
    }

    private static void Run(string line)
    {
        int space = line.IndexOf(' ');
        string verb = space < 0 ? line : line.Substring(0, space);
        string rest = space < 0 ? "" : line.Substring(space + 1).Trim();
        string[] words = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        switch (verb)
        {
            case "frames": Frames.Run(int.Parse(rest, CultureInfo.InvariantCulture)); return;
            case "wait": Frames.Wait(float.Parse(rest, CultureInfo.InvariantCulture)); return;
            case "show": Show(); return;
            case "key": Frames.Press((KeyCode)Enum.Parse(typeof(KeyCode), rest, true)); break;
            case "set":
                // Sections, keys and values may hold spaces: the setting's name ends at the first
                // space where a bound setting of that name exists.
                int end = rest.IndexOf(' ');
                while (end > 0 && !PluginLoader.Has(rest.Substring(0, end)))
                    end = rest.IndexOf(' ', end + 1);
                if (end < 0)
                    Console.WriteLine("no such setting: " + rest);
                else
                    PluginLoader.Set(rest.Substring(0, end), rest.Substring(end + 1));
                break;
            case "newchar": World.NewCharacter(); break;
            case "chardone": World.CharacterDone(); break;
            case "charcancel": World.CharacterCancel(); break;
            case "model": World.Model(int.Parse(rest, CultureInfo.InvariantCulture)); break;
            case "host": World.Host(rest); break;
            case "join": World.Join(words[0], Fields(words, 1)); break;
            case "dedicated": World.Dedicated(); break;
            case "other": World.Other(words[0], float.Parse(words[1], CultureInfo.InvariantCulture), Fields(words, 2)); break;
            case "equip": World.Equip(words[0], words[1]); break;
            case "state": State(Fields(words, 0)); break;
            case "console": World.Console(rest); break;
            case "click":
                // A uGUI button is pressed at once; anything else is looked for in the next OnGUI pass.
                if (!UiDriver.Click(rest))
                    ImGui.Click(rest);
                break;
            case "slide":
                int cut = rest.LastIndexOf(' ');
                if (!UiDriver.Slide(rest.Substring(0, cut), float.Parse(rest.Substring(cut + 1), CultureInfo.InvariantCulture)))
                    Console.WriteLine("no slider row " + rest.Substring(0, cut));
                break;
            case "toggle": ImGui.Toggle(rest); break;
            case "type": ImGui.Type(rest); break;
            default: Console.WriteLine("unknown command: " + verb); return;
        }
        // The frame lets a pressed key, a queued click or a new world take effect before the next line.
        Frames.Step();
    }

    private static Dictionary<string, string> Fields(string[] words, int from)
    {
        var d = new Dictionary<string, string>();
        for (int i = from; i < words.Length; i++)
        {
            int eq = words[i].IndexOf('=');
            d[words[i].Substring(0, eq)] = words[i].Substring(eq + 1);
        }
        return d;
    }

    /// <summary>Sets the local player's movement state (its m_FIELD), as the game's movement code would.</summary>
    private static void State(Dictionary<string, string> fields)
    {
        foreach (KeyValuePair<string, string> kv in fields)
        {
            FieldInfo f = typeof(Player).GetField("m_" + kv.Key);
            if (f == null || Player.m_localPlayer == null)
            {
                Console.WriteLine("no local player or no such state: " + kv.Key);
                continue;
            }
            string[] v = kv.Value.Split(',');
            f.SetValue(Player.m_localPlayer, f.FieldType == typeof(Vector3)
                ? new Vector3(float.Parse(v[0], CultureInfo.InvariantCulture), float.Parse(v[1], CultureInfo.InvariantCulture), float.Parse(v[2], CultureInfo.InvariantCulture))
                : Convert.ChangeType(kv.Value, f.FieldType, CultureInfo.InvariantCulture));
        }
    }

    private static void Show()
    {
        foreach (string l in UiDriver.Describe())
            Console.WriteLine("  panel  " + l);
        foreach (string l in ImGui.LastPass)
            Console.WriteLine("  lab    " + l);
        foreach (string l in World.Describe())
            Console.WriteLine("  world  " + l);
        Type api = _plugin.GetType("Cylavia.MeadMakeover.MeadMakeoverApi");
        Type sync = _plugin.GetType("Cylavia.MeadMakeover.PolicySync");
        Console.WriteLine("  policy " + api.GetProperty("ActivePolicyMode").GetValue(null) + " "
            + api.GetProperty("ActivePolicy").GetValue(null) + " (" + sync.GetField("Source").GetValue(null) + ")");
    }
}
