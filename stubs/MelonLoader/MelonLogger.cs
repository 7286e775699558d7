// Stand-in for MelonLoader's MelonLogger: each call prints one line to the console and keeps it
// in Lines, so a run shows the log and tests can read it back.
using System;
using System.Collections.Generic;

namespace MelonLoader
{
    public static class MelonLogger
    {
        // Every line as printed, oldest first; hosts and tests may clear it.
        public static readonly List<string> Lines = new List<string>();

        // The melon name shown in front of each line.
        public static string MelonName { get; } = "CloneMod";

        public static void Msg(string txt)
        {
            Write("[" + MelonName + "] " + txt);
        }

        public static void Warning(string txt)
        {
            Write("[" + MelonName + "] [Warning] " + txt);
        }

        public static void Error(string txt)
        {
            Write("[" + MelonName + "] [Error] " + txt);
        }

        private static void Write(string line)
        {
            Lines.Add(line);
            Console.WriteLine(line);
        }
    }
}
