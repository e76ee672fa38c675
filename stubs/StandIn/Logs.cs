// Stand-in host part: the record of every line BepInEx's log sources printed; written for this project.
using System;
using System.Collections.Generic;

namespace StandIn
{
    /// <summary>Every line any ManualLogSource printed, in order, for the host and the tests to read.</summary>
    public static class Logs
    {
        public static List<string> Lines = new List<string>();

        private static readonly object Gate = new object();

        public static void Clear()
        {
            lock (Gate)
            {
                Lines.Clear();
            }
        }

        internal static void Add(string line)
        {
            lock (Gate)
            {
                Lines.Add(line);
                Console.Out.WriteLine(line);
            }
        }
    }
}
