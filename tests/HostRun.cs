using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Zenvidex.Tests
{
    /// <summary>Starts the host as a player does (`dotnet run --project host`), types the lines, returns what it printed.</summary>
    public static class HostRun
    {
        /// <summary>Types the lines and arrays of lines (nested as deep as need be) in order; gives what the host printed.</summary>
        public static string Run(params object[] parts) => RunWithSettings(out _, parts);

        /// <summary>Lines and arrays of lines, flattened in order.</summary>
        public static string[] Lines(params object[] parts) => parts.SelectMany(Flat).ToArray();
        private static IEnumerable<string> Flat(object p) => p is string s ? new[] { s } : ((IEnumerable)p).Cast<object>().SelectMany(Flat);

        /// <summary>Also gives the settings file as the host left it.</summary>
        public static string RunWithSettings(out string settings, params object[] parts) {
            // Each run has its own folder: the settings in config/, the log beside it.
            string run = Path.Combine(Path.GetTempPath(), "zenvidex-test-" + Guid.NewGuid().ToString("N"));
            string config = Path.Combine(run, "config");
            var psi = new ProcessStartInfo("dotnet") {
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
            };
            psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Host.dll"));
            psi.ArgumentList.Add(config);
            using Process p = Process.Start(psi);
            var err = p.StandardError.ReadToEndAsync();
            var output = p.StandardOutput.ReadToEndAsync();
            foreach (string l in Lines(parts)) p.StandardInput.WriteLine(l);
            p.StandardInput.WriteLine("quit");
            p.StandardInput.Close();
            if (!p.WaitForExit(120000)) { p.Kill(); throw new TimeoutException("the host did not stop"); }
            settings = File.ReadAllText(Path.Combine(config, "quadalix.zenvidex.cfg"));
            Directory.Delete(run, true);
            return output.Result + err.Result;
        }

        /// <summary>What the host printed after each echo of the line, up to the next echo.</summary>
        public static string[] Replies(string o, string line) => o.Split("> " + line + "\n").Skip(1).Select(r => {
            int j = ("\n" + r).IndexOf("\n> ", StringComparison.Ordinal);
            return j < 0 ? r : r.Substring(0, j);
        }).ToArray();

        /// <summary>The reply to the nth echo of the line.</summary>
        public static string Reply(string o, string line, int nth = 1) => Replies(o, line)[nth - 1];

        /// <summary>All the host printed before the first echo of the line, and from it on.</summary>
        public static string Before(string o, string line) => o.Substring(0, o.IndexOf("> " + line, StringComparison.Ordinal));
        public static string After(string o, string line) => o.Substring(o.IndexOf("> " + line, StringComparison.Ordinal));

        /// <summary>The folder that holds Zenvidex.sln.</summary>
        public static string Root() {
            string d = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(d, "Zenvidex.sln"))) d = Path.GetDirectoryName(d);
            return d;
        }
    }
}
