// Stand-in for BepInEx (BepInEx.Logging): a plain replacement so the plug-in's code runs here; not the real library.
using System;
using System.IO;

namespace BepInEx.Logging {
    // Prints "[Level  :Source] text" through UnityEngine.Engine.Output and appends it to LogOutput.log,
    // which sits in the parent folder of Paths.ConfigPath (the BepInEx root). As in BepInEx, the file
    // is started anew by the first line a run writes to it.
    public class ManualLogSource {
        private static string _started;

        public string SourceName { get; }

        public ManualLogSource(string sourceName) {
            SourceName = sourceName;
        }

        public static string LogFilePath => Path.GetFullPath(Path.Combine(Paths.ConfigPath, "..", "LogOutput.log"));

        public void LogInfo(object data) { Log("Info", data); }
        public void LogWarning(object data) { Log("Warning", data); }
        public void LogError(object data) { Log("Error", data); }

        private void Log(string level, object data) {
            string line = "[" + level.PadRight(7) + ":" + SourceName + "] " + data;
            UnityEngine.Engine.Output?.Invoke(line);
            try {
                string path = LogFilePath;
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                if (_started != path) {
                    _started = path;
                    File.WriteAllText(path, "");
                }
                File.AppendAllText(path, line + Environment.NewLine);
            } catch (IOException) {
            } catch (UnauthorizedAccessException) {
            }
        }
    }
}
