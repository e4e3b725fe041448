// The host's input lines: the game's part of what a player does (see README.md).
using System;
using System.Globalization;
using UnityEngine;

namespace ZenvidexHost
{
    public static class Commands
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static void Run(string line) {
            if (line.Length == 0) return;
            string[] a = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            switch (a[0]) {
                case "wait": Program.Frames(F(a[1])); return;
                default: Console.instance.TryRunCommand(line); break;
            }
            Program.Frames(0.1f);
        }

        private static float F(string s) => float.Parse(s, Inv);
    }
}
