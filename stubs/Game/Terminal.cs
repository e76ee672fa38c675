// Stand-in for the game's console (Terminal, its commands by name and their arguments); written for
// this project. A typed line runs the command named by its first word.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    /// <summary>A typed line split into words, and the terminal it was typed into.</summary>
    public class ConsoleEventArgs
    {
        public string[] Args;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            Context = context;
            Args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public int Length { get { return Args.Length; } }
        public string this[int i] { get { return Args[i]; } }
    }

    /// <summary>A command; constructing one registers it under its name.</summary>
    public class ConsoleCommand
    {
        public string Command;
        private readonly ConsoleEvent m_action;

        public ConsoleCommand(string command, string description, ConsoleEvent action)
        {
            Command = command.ToLowerInvariant();
            m_action = action;
            commands[Command] = this;
        }

        public void RunAction(ConsoleEventArgs args) { m_action(args); }
    }

    // Commands outlive worlds, as the game's do.
    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    private static Terminal m_instance;
    public static Terminal instance { get { return m_instance; } }

    private void Awake()
    {
        m_instance = this;
        InitTerminal();
    }

    private void OnDestroy() { if (m_instance == this) m_instance = null; }

    /// <summary>Where the game registers its built-in commands (none are needed here).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void InitTerminal()
    {
    }

    /// <summary>Runs a typed line: the command named by its first word, else says it is unknown.</summary>
    public void TryRunCommand(string text)
    {
        AddString("> " + text);
        var args = new ConsoleEventArgs(text.Trim(), this);
        if (args.Length == 0) return;
        if (commands.TryGetValue(args[0].ToLowerInvariant(), out ConsoleCommand cmd)) cmd.RunAction(args);
        else AddString("Unknown command: " + args[0]);
    }

    /// <summary>Prints a line on the console.</summary>
    public void AddString(string text)
    {
        GameOutput.Print("[console] " + text);
    }
}
