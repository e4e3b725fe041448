// The start: builds the stand-in game, loads the plug-in as BepInEx loads it, fires Jotunn's prefabs-ready event,
// then reads lines from standard input and runs frames between them (see README.md for the lines).
using System;
using System.IO;
using System.Linq;
using BepInEx;
using Jotunn.Managers;
using UnityEngine;
using Zenvidex;

namespace ZenvidexHost
{
    public static class Program
    {
        public const float FrameTime = 0.05f;

        public static int Main(string[] args) {
            TextWriter output = System.Console.Out;
            // An optional argument points the settings at another folder (the tests use one each).
            Start(args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "config"));
            string line;
            while ((line = System.Console.In.ReadLine()) != null) {
                output.WriteLine("> " + line);
                if (line.Trim() == "quit") break;
                try { Commands.Run(line.Trim()); }
                catch (Exception e) { output.WriteLine("Host error: " + e.Message); }
            }
            return 0;
        }

        private static void Start(string configDir) {
            GameWorld.Create();
            Paths.ConfigPath = configDir;
            var manager = new GameObject("BepInEx_Manager");
            var plugin = manager.AddComponent<ZenvidexPlugin>();
            // What the plug-in's settings wrote: the file's sections and values.
            Engine.Output("Settings file: " + plugin.Config.ConfigFilePath);
            foreach (string l in File.ReadAllLines(plugin.Config.ConfigFilePath))
                if (l.StartsWith("[") || l.Contains(" = ") && !l.StartsWith("#")) Engine.Output("  " + l);
            PrefabManager.InvokeVanillaPrefabsAvailable();
            foreach (Recipe r in ObjectDB.instance.m_recipes)
                Engine.Output("Recipe " + r.m_item.name + ": " + string.Join(", ", r.m_resources.Select(q => q.m_resItem.name + " " + q.m_amount))
                    + " at " + r.m_craftingStationName + IconText(r.m_item.m_itemData.m_shared.m_icons[0]));
            Frames(0.5f);
        }

        // The size of an item's icon and the colour at its centre (item icons are blank placeholders of the game stand-in).
        private static string IconText(Sprite icon) {
            Texture2D t = icon.texture;
            return $", icon {t.width}x{t.height}, centre {t.GetPixels()[t.height / 2 * t.width + t.width / 2]}";
        }

        public static void Frames(float seconds) {
            int n = Math.Max(1, (int)Math.Round(seconds / FrameTime));
            for (int i = 0; i < n; i++) Engine.Frame(FrameTime);
        }
    }
}
