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
        public static string Run(params string[] lines) => RunWithSettings(out _, lines);

        /// <summary>Lines and arrays of lines (nested as deep as need be), in order.</summary>
        public static string[] Lines(params object[] parts) => parts.SelectMany(Flat).ToArray();
        private static IEnumerable<string> Flat(object p) => p is string s ? new[] { s } : ((IEnumerable)p).Cast<object>().SelectMany(Flat);

        /// <summary>Also gives the settings file as the host left it.</summary>
        public static string RunWithSettings(out string settings, params string[] lines) {
            string config = Path.Combine(Path.GetTempPath(), "zenvidex-tests", Guid.NewGuid().ToString("N"));
            var psi = new ProcessStartInfo("dotnet") {
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
            };
            psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Host.dll"));
            psi.ArgumentList.Add(config);
            using Process p = Process.Start(psi);
            var err = p.StandardError.ReadToEndAsync();
            var output = p.StandardOutput.ReadToEndAsync();
            foreach (string l in lines) p.StandardInput.WriteLine(l);
            p.StandardInput.WriteLine("quit");
            p.StandardInput.Close();
            if (!p.WaitForExit(120000)) { p.Kill(); throw new TimeoutException("the host did not stop"); }
            settings = File.ReadAllText(Path.Combine(config, "quadalix.zenvidex.cfg"));
            Directory.Delete(config, true);
            return output.Result + err.Result;
        }
    }
}
