/*
 * Five console commands for the workers and the items they hold: two edit per-item settings and
 * three act on the live scene. The grip and glow commands parse typed numbers invariantly, clamp
 * them, and write the result back through ZenvidexPlugin. They copy its tables into
 * case-insensitive dictionaries, change the copy and save the whole table. The remove, hands and
 * spawn commands find workers or prefabs around the local player and report what they find. Each
 * class prints to the in-game console when it exists and always mirrors the message to the BepInEx
 * log under its own tag.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Zenvidex
{
    /// <summary>
    /// Команда moonass_grip: хват предмета в руке. Без аргументов — показывает, что сейчас.
    /// </summary>
    internal class GripCommand : ConsoleCommand
    {
        /// <summary>
        /// The console name typed by the player; Help supplies the bilingual usage text for the
        /// same command.
        /// </summary>
        public override string Name { get { return "moonass_grip"; } }
        public override string Help
        {
            get { return L.T("Item in hand: moonass_grip [Prefab] <scale> [offset x y z] [rotation x y z]; moonass_grip <Prefab> reset. Without numbers it shows the current ones.", "Предмет в руке: moonass_grip [Префаб] <размер> [сдвиг x y z] [поворот x y z]; moonass_grip <Префаб> reset. Без чисел показывает текущие."); }
        }

        /// <summary>
        /// The first argument is an item name only when it does not parse as a number, so
        /// "moonass_grip 1.2" edits the common grip and "moonass_grip AxeBronze 1.2" edits only
        /// that item's grip.
        /// </summary>
        public override void Run(string[] args)
        {
            string item = null;
            int first = 0;
            if (args.Length > 0 && !IsNumber(args[0]))
            {
                item = args[0];
                first = 1;
                // The prefab check runs only while ZNetScene exists; with no scene loaded any name
                // is accepted unchecked.
                if (ZNetScene.instance != null && ZNetScene.instance.GetPrefab(item) == null)
                {
                    Print(L.F("Item {0} not found. The prefab name must be exact, with a capital letter: Thistle, AxeBronze.", "Предмет {0} не найден. Имя префаба пишется точно, с большой буквы: Thistle, AxeBronze.", item));
                    return;
                }
            }

            // «moonass_grip Префаб reset» — свой хват убирается.
            if (item != null && args.Length > 1 && args[1].ToLowerInvariant() == "reset")
            {
                // Removal from the case-insensitive copy matches "axebronze" against a stored
                // "AxeBronze". The table is saved only when something was removed, but the message
                // is printed either way.
                var table = new Dictionary<string, ZenvidexPlugin.Grip>(ZenvidexPlugin.ItemGripTable(), StringComparer.OrdinalIgnoreCase);
                if (table.Remove(item)) ZenvidexPlugin.SaveItemGrips(table);
                Print(L.F("{0}: own grip removed, the common one is used now", "{0}: свой хват убран, теперь общий", item));
                return;
            }

            // rest counts only the numeric arguments after the optional prefab name. With none,
            // the command skips editing and just shows the current grips.
            var rest = args.Length - first;
            if (rest > 0)
            {
                // Без префикса — меняет общий хват; с префиксом — только этого предмета.
                var numbers = new float[7];
                var count = 0;
                // At most 7 numbers are read: scale, offset x y z, rotation x y z. An eighth and
                // later arguments are never parsed, so they cause neither an error nor the
                // warning.
                for (var i = 0; i < rest && i < 7; i++)
                {
                    // Replacing ',' with '.' lets "1,5" parse as 1.5 under the invariant culture.
                    // One bad token aborts the whole command before anything is changed.
                    if (!float.TryParse(args[first + i].Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out numbers[i]))
                    {
                        Print(L.T("Not a number: ", "Не число: ") + args[first + i]);
                        return;
                    }
                    count++;
                }
                // An odd count only warns and then goes on. With 2 numbers the scale is still
                // applied and the second number is ignored; with 5 the offset uses numbers 2–4 and
                // the fifth is dropped.
                if (count != 1 && count != 4 && count != 7)
                {
                    Print(L.T("1, 4 or 7 numbers are needed. Extra numbers were skipped.", "Нужно 1, 4 или 7 чисел. Лишние числа пропущены."));
                }

                // Only the parts that were typed overwrite the grip taken from GetGrip. For
                // example, "AxeBronze 10 0 0.1 0" sets scale to 5 (the clamp ceiling) and offset
                // (0, 0.1, 0), and keeps the old rotation.
                var grip = ZenvidexPlugin.GetGrip(item);
                grip.Scale = Mathf.Clamp(numbers[0], 0.05f, 5f);
                if (count >= 4) grip.Offset = new Vector3(numbers[1], numbers[2], numbers[3]);
                if (count >= 7) grip.Rotation = new Vector3(numbers[4], numbers[5], numbers[6]);

                // With no item, the three config entries hold the common grip, with the vectors
                // written as text by VecText.
                if (item == null)
                {
                    ZenvidexPlugin.HeldScale.Value = grip.Scale;
                    ZenvidexPlugin.GripOffset.Value = ZenvidexPlugin.VecText(grip.Offset);
                    ZenvidexPlugin.GripRotation.Value = ZenvidexPlugin.VecText(grip.Rotation);
                }
                else
                {
                    // The item's grip is stored in a fresh case-insensitive copy of the table, and
                    // the whole table is saved, replacing any earlier entry for the same name.
                    var table = new Dictionary<string, ZenvidexPlugin.Grip>(ZenvidexPlugin.ItemGripTable(), StringComparer.OrdinalIgnoreCase);
                    table[item] = grip;
                    ZenvidexPlugin.SaveItemGrips(table);
                }
            }

            // The grip is read back through GetGrip after saving, so the printout shows the stored
            // values. "(common)" marks an item without its own entry.
            if (item != null)
            {
                Print(L.F("Grip of {0}: ", "Хват {0}: ", item) + Describe(ZenvidexPlugin.GetGrip(item)) + (ZenvidexPlugin.HasItemGrip(item) ? "" : L.T(" (common)", " (общий)")) + (ZenvidexPlugin.IsGlowing(item) ? L.T(", glows", ", светится") : ""));
            }
            else
            {
                Print(L.T("Common grip: ", "Хват общий: ") + Describe(ZenvidexPlugin.GetGrip(null)));
                // Listing the common grip is followed by every item that has its own entry.
                foreach (var kv in ZenvidexPlugin.ItemGripTable())
                {
                    Print(L.F("Grip of {0}: ", "Хват {0}: ", kv.Key) + Describe(kv.Value) + (ZenvidexPlugin.IsGlowing(kv.Key) ? L.T(", glows", ", светится") : ""));
                }
            }
        }

        /// <summary>
        /// Formats scale with at most two decimals; offset and rotation use VecText.
        /// </summary>
        private static string Describe(ZenvidexPlugin.Grip g)
        {
            return L.F("scale {0:0.##}, offset {1}, rotation {2}", "размер {0:0.##}, сдвиг {1}, поворот {2}", g.Scale, ZenvidexPlugin.VecText(g.Offset), ZenvidexPlugin.VecText(g.Rotation));
        }

        /// <summary>
        /// Uses the same comma-tolerant invariant parse as the number loop, so both agree on what
        /// counts as a number.
        /// </summary>
        private static bool IsNumber(string s)
        {
            float v;
            return float.TryParse(s.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out v);
        }

        /// <summary>
        /// Printing is skipped while the console does not exist, but the message still goes to the
        /// log under "[grip]".
        /// </summary>
        private static void Print(string msg)
        {
            if (Console.instance != null) Console.instance.Print("[Moonass] " + msg);
            ZenvidexPlugin.Log.LogInfo("[grip] " + msg);
        }
    }

    /// <summary>
    /// Команда moonass_glow: свечение предмета в руке. <c>on</c> — включить,
    /// <c>off</c> — убрать, <c>цвет дальность яркость</c> — со своими цветом и размером.
    /// Без аргументов — общий свет и список светящихся предметов.
    /// </summary>
    internal class GlowCommand : ConsoleCommand
    {
        public override string Name { get { return "moonass_glow"; } }
        public override string Help
        {
            get { return L.T("Glow of an item in hand: moonass_glow <Prefab> on|off or moonass_glow <Prefab> R G B [range] [intensity]. Without arguments it shows the list.", "Свечение предмета в руке: moonass_glow <Префаб> on|off или moonass_glow <Префаб> R G B [дальность] [яркость]. Без аргументов показывает список."); }
        }

        /// <summary>
        /// The first argument is always a prefab name. The second is "on", "off" or the first color
        /// number.
        /// </summary>
        public override void Run(string[] args)
        {
            // With no arguments, prints the common light, then one line per entry of the glow
            // table.
            if (args.Length == 0)
            {
                Print(L.T("Common light: ", "Общий свет: ") + ZenvidexPlugin.GlowText(ZenvidexPlugin.CommonGlow()));
                var own = ZenvidexPlugin.GlowTable();
                if (own.Count == 0) Print(L.T("No glowing items", "Светящихся предметов нет"));
                foreach (var kv in own) Show(kv.Key);
                return;
            }

            var item = args[0];
            if (ZNetScene.instance != null && ZNetScene.instance.GetPrefab(item) == null)
            {
                Print(L.F("Item {0} not found. The prefab name must be exact, with a capital letter: Thistle, Resin.", "Предмет {0} не найден. Имя префаба пишется точно, с большой буквы: Thistle, Resin.", item));
                return;
            }
            // A lone prefab name only reports that item's glow state and changes nothing.
            if (args.Length == 1) { Show(item); return; }

            // Each path that changes anything edits this case-insensitive copy and saves it whole.
            var table = new Dictionary<string, List<float>>(ZenvidexPlugin.GlowTable(), StringComparer.OrdinalIgnoreCase);
            var mode = args[1].ToLowerInvariant();
            if (mode == "off")
            {
                table.Remove(item);
                ZenvidexPlugin.SaveGlowTable(table);
                Print(L.F("{0}: does not glow", "{0}: не светится", item));
                return;
            }
            if (mode == "on")
            {
                // "on" stores an empty list, so the item has an entry without its own values. Any
                // earlier custom color for the item is replaced.
                table[item] = new List<float>();
                ZenvidexPlugin.SaveGlowTable(table);
                Show(item);
                return;
            }

            // Parsing starts at args[1] and stops after 5 values, so "Thistle 1 0.5 0.8 6 1.5 9"
            // keeps R, G, B, range and intensity and never reads the 9.
            var values = new List<float>();
            for (var i = 1; i < args.Length && values.Count < 5; i++)
            {
                float x;
                if (!float.TryParse(args[i].Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out x))
                {
                    Print(L.T("Not a number: ", "Не число: ") + args[i] + L.T(". Example: moonass_glow Thistle 0.45 0.75 1 6 1.5", ". Пример: moonass_glow Thistle 0.45 0.75 1 6 1.5"));
                    return;
                }
                values.Add(x);
            }
            if (values.Count < 3)
            {
                Print(L.T("At least 3 color numbers are needed: R G B from 0 to 1. Example: moonass_glow Thistle 1 0.5 0.8", "Нужно хотя бы 3 числа цвета: R G B от 0 до 1. Пример: moonass_glow Thistle 1 0.5 0.8"));
                return;
            }
            // For example, "Thistle 1.4 0.5 0.8 40" is stored as [1, 0.5, 0.8, 30]: color is
            // limited to 0..1, range to 0.5..30 and intensity to 0..8.
            values[0] = Mathf.Clamp01(values[0]); values[1] = Mathf.Clamp01(values[1]); values[2] = Mathf.Clamp01(values[2]);
            if (values.Count >= 4) values[3] = Mathf.Clamp(values[3], 0.5f, 30f);
            if (values.Count >= 5) values[4] = Mathf.Clamp(values[4], 0f, 8f);
            table[item] = values;
            ZenvidexPlugin.SaveGlowTable(table);
            Show(item);
        }

        /// <summary>
        /// TryGetGlow decides whether the item glows at all. HasOwnGlow only chooses whether
        /// "(common light)" is appended.
        /// </summary>
        private static void Show(string item)
        {
            ZenvidexPlugin.Glow g;
            if (!ZenvidexPlugin.TryGetGlow(item, out g)) { Print(L.F("{0}: does not glow", "{0}: не светится", item)); return; }
            Print(L.F("{0}: glows, ", "{0}: светится, ", item) + ZenvidexPlugin.GlowText(g) + (ZenvidexPlugin.HasOwnGlow(item) ? "" : L.T(" (common light)", " (общий свет)")));
        }

        private static void Print(string msg)
        {
            if (Console.instance != null) Console.instance.Print("[Moonass] " + msg);
            ZenvidexPlugin.Log.LogInfo("[glow] " + msg);
        }
    }

    /// <summary>
    /// Команда moonass_remove — убрать ближайшего Лунопопика (или всех в радиусе).
    /// </summary>
    internal class RemoveCommand : ConsoleCommand
    {
        public override string Name { get { return "moonass_remove"; } }
        public override string Help
        {
            get { return L.T("Remove the nearest Moonass or Karlan (within 10 m). moonass_remove all removes everyone within 50 m.", "Убрать ближайшего Лунопопика или Карлана (до 10 м). moonass_remove all — всех в радиусе 50 м."); }
        }

        /// <summary>
        /// Without "all", only the single closest worker within 10 m is removed. With "all", every
        /// worker within 50 m is removed.
        /// </summary>
        public override void Run(string[] args)
        {
            var player = Player.m_localPlayer;
            if (player == null) return;
            // "all" is matched case-insensitively; any other argument counts as the single-worker
            // mode.
            var all = args.Length > 0 && args[0].ToLowerInvariant() == "all";
            var range = all ? 50f : 10f;

            var found = new List<MoonassWorker>();
            MoonassWorker nearest = null;
            var best = float.MaxValue;
            // One pass over every loaded MoonassWorker both collects all of them in range and
            // tracks the closest, so each mode uses the same scan.
            foreach (var w in UnityEngine.Object.FindObjectsByType<MoonassWorker>(UnityEngine.FindObjectsSortMode.None))
            {
                var d = Vector3.Distance(player.transform.position, w.transform.position);
                if (d > range) continue;
                found.Add(w);
                if (d < best) { best = d; nearest = w; }
            }
            if (nearest == null)
            {
                Console.instance.Print(L.F("[Moonass] No workers nearby (radius {0:0} m)", "[Moonass] Рядом нет работников (радиус {0:0} м)", range));
                return;
            }
            // In single mode the collected list is swapped for the nearest worker alone, so the
            // printed count is 1.
            if (!all) found = new List<MoonassWorker> { nearest };
            foreach (var w in found) w.Remove(null);
            Console.instance.Print(L.F("[Moonass] Workers removed: {0}", "[Moonass] Убрано работников: {0}", found.Count));
        }
    }

    /// <summary>
    /// Команда moonass_hands — диагностика: где у ближайшего работника руки и как
    /// называются его кости, и куда прикреплён предмет в руке.
    /// </summary>
    internal class HandsCommand : ConsoleCommand
    {
        public override string Name { get { return "moonass_hands"; } }
        public override string Help
        {
            get { return L.T("Diagnostics of the hands of the nearest worker (within 10 m) and of the attach points of items. Details go to the log.", "Диагностика рук ближайшего работника (до 10 м) и точек attach у предметов. Подробности в лог."); }
        }

        /// <summary>
        /// Collects diagnostics about the closest worker's hands, bones and item attach points.
        /// Short results go to the console and the full transform tree goes only to the log.
        /// </summary>
        public override void Run(string[] args)
        {
            var player = Player.m_localPlayer;
            if (player == null) return;

            MoonassWorker worker = null;
            // best starts at 10, so only a worker strictly closer than 10 m can be picked.
            var best = 10f;
            foreach (var w in UnityEngine.Object.FindObjectsByType<MoonassWorker>(UnityEngine.FindObjectsSortMode.None))
            {
                var d = Vector3.Distance(player.transform.position, w.transform.position);
                if (d < best) { best = d; worker = w; }
            }
            if (worker == null)
            {
                Report(L.T("No workers nearby (radius 10 m)", "Рядом нет работников (радиус 10 м)"));
                return;
            }

            var go = worker.gameObject;
            var root = go.transform;
            Report(L.F("Worker: {0}, scale {1}", "Работник: {0}, масштаб {1}", go.name, root.lossyScale));
            Report("Humanoid: " + (go.GetComponent<Humanoid>() != null));
            Report("Animator: " + (go.GetComponentInChildren<Animator>() != null));

            var equip = go.GetComponent<VisEquipment>();
            Report("VisEquipment: " + (equip != null));
            if (equip != null)
            {
                Report("  m_rightHand: " + DescribeField(equip, "m_rightHand", root));
                Report("  m_leftHand: " + DescribeField(equip, "m_leftHand", root));
                Report("  m_rightItem: " + DescribeField(equip, "m_rightItem", root));
            }
            var humanoid = go.GetComponent<Humanoid>();
            if (humanoid != null)
            {
                var workerItem = RightItemOf(humanoid);
                Report(L.T("  Item in the right hand: ", "  Предмет в правой руке: ") + (workerItem != null ? workerItem.m_shared.m_name : L.T("none", "нет")));
            }

            // Все кости с подходящими именами.
            var shown = 0;
            // Passing true includes inactive children. The lowercase substring test also matches
            // names such as "forearm" or "armature".
            foreach (var t in go.GetComponentsInChildren<Transform>(true))
            {
                var n = t.name.ToLowerInvariant();
                if (n.Contains("hand") || n.Contains("arm") || n.Contains("attach"))
                {
                    Report(L.F("  bone: {0}, scale {1}", "  кость: {0}, масштаб {1}", PathOf(t, root), t.lossyScale));
                    shown++;
                }
            }
            Report(L.T("Bones with hand/arm/attach found: ", "Найдено костей с hand/arm/attach: ") + shown);

            // Есть ли у предметов точка attach.
            var itemNames = new List<string> { "Coal", "Copper", "Tin", "Iron", "Thistle", "Raspberry" };
            // The prefab of whatever the player holds is appended to the fixed list, so its
            // "attach" child is checked too.
            var held = RightItemOf(player);
            if (held != null && held.m_dropPrefab != null) itemNames.Add(held.m_dropPrefab.name);
            foreach (var itemName in itemNames)
            {
                var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(itemName) : null;
                if (prefab == null) { Report(L.F("  {0}: prefab not found", "  {0}: префаб не найден", itemName)); continue; }
                Report("  " + itemName + ": attach " + (prefab.transform.Find("attach") != null ? L.T("yes", "есть") : L.T("no", "нет")));
            }

            // Полное дерево объектов — в лог, иначе оно не влезет в консоль.
            var sb = new StringBuilder();
            // Dump starts at the worker's root with depth 0 and indents each level by two spaces.
            Dump(root, 0, sb);
            ZenvidexPlugin.Log.LogInfo(L.T("[hands] Object tree:\n", "[hands] Дерево объектов:\n") + sb);
            Report(L.T("The object tree was written to LogOutput.log", "Дерево объектов записано в LogOutput.log"));
        }

        /// <summary>
        /// Reads Humanoid.m_rightItem by reflection and returns null when the field cannot be
        /// found. Both the worker and the player are passed through it.
        /// </summary>
        private static ItemDrop.ItemData RightItemOf(Humanoid h)
        {
            var f = AccessTools.Field(typeof(Humanoid), "m_rightItem");
            return f == null ? null : f.GetValue(h) as ItemDrop.ItemData;
        }

        /// <summary>
        /// Returns "field not found", "empty", a hierarchy path for Transforms, or ToString() for
        /// anything else.
        /// </summary>
        private static string DescribeField(object obj, string field, Transform root)
        {
            var f = AccessTools.Field(obj.GetType(), field);
            if (f == null) return L.T("field not found", "поле не найдено");
            var value = f.GetValue(obj);
            if (value == null) return L.T("empty", "пусто");
            // Unity's overloaded == reports a destroyed Transform as null even though the
            // reference is not, so such a value also reads as "empty".
            if (value is Transform t) return t == null ? L.T("empty", "пусто") : PathOf(t, root);
            var s = value.ToString();
            return s == "" ? L.T("empty", "пусто") : s;
        }

        /// <summary>
        /// The path includes the root's own name, because the walk stops only at the root's parent.
        /// A transform outside the root is traced up to the scene top.
        /// </summary>
        private static string PathOf(Transform t, Transform root)
        {
            var path = t.name;
            var p = t.parent;
            while (p != null && p != root.parent)
            {
                path = p.name + "/" + path;
                p = p.parent;
            }
            return path;
        }

        /// <summary>
        /// Depth-first recursion, with tags for skinned or plain mesh renderers on the same line as
        /// the node name.
        /// </summary>
        private static void Dump(Transform t, int depth, StringBuilder sb)
        {
            sb.Append(' ', depth * 2).Append(t.name);
            if (t.GetComponent<SkinnedMeshRenderer>() != null) sb.Append(" [SkinnedMesh]");
            if (t.GetComponent<MeshRenderer>() != null) sb.Append(" [Mesh]");
            sb.AppendLine();
            foreach (Transform child in t) Dump(child, depth + 1, sb);
        }

        private static void Report(string msg)
        {
            if (Console.instance != null) Console.instance.Print("[Moonass] " + msg);
            ZenvidexPlugin.Log.LogInfo("[hands] " + msg);
        }
    }

    // --- Диагностика самого призыва ---

    internal class SpawnCommand : ConsoleCommand
    {
        public override string Name { get { return "moonass_spawn"; } }
        public override string Help
        {
            get { return L.T("Test: summon a Moonass next to you. moonass_spawn karlan summons a Karlan.", "Тест: призвать Лунопопика рядом с собой. moonass_spawn karlan — Карлана."); }
        }

        /// <summary>
        /// Reports whether the worker prefab is known to ZNetScene and to Jotunn. If it is missing
        /// from the scene, it inserts the prefab there, then spawns one instance near the player.
        /// </summary>
        public override void Run(string[] args)
        {
            var player = Player.m_localPlayer;
            if (player == null) return;
            // moonass_spawn karlan — призвать Карлана рядом; любое другое — Лунопопика.
            var karlan = args.Length > 0 && args[0].ToLowerInvariant() == "karlan";
            // "karlan", in any case, selects the Karlan prefab; any other argument or none selects
            // the default one.
            var name = karlan ? ZenvidexPlugin.KarlanPrefabName : ZenvidexPlugin.PrefabName;

            var zns = ZNetScene.instance;
            var prefab = zns != null ? zns.GetPrefab(name) : null;
            // Jotunn's PrefabManager is asked separately, so the report can show a prefab that
            // exists in Jotunn but is not yet in ZNetScene.
            var jotunnPrefab = PrefabManager.Instance.GetPrefab(name);
            Report(L.T("ZNetScene found: ", "ZNetScene найден: ") + (zns != null));
            Report(L.T("Prefab in ZNetScene: ", "Префаб в ZNetScene: ") + (prefab != null));
            Report(L.T("Prefab in Jotunn: ", "Префаб в Jotunn: ") + (jotunnPrefab != null));
            if (jotunnPrefab != null)
            {
                Report("  ZNetView: " + (jotunnPrefab.GetComponent<ZNetView>() != null));
                Report("  Character: " + (jotunnPrefab.GetComponent<Character>() != null));
                Report("  MonsterAI: " + (jotunnPrefab.GetComponent<MonsterAI>() != null));
                Report("  MoonassWorker: " + (jotunnPrefab.GetComponent<MoonassWorker>() != null));
                Report("  activeSelf: " + jotunnPrefab.activeSelf);
                Report("  hash: " + StableHash(name));
            }
            var greyling = zns != null ? zns.GetPrefab("Greyling") : null;
            Report(L.T("Greyling in ZNetScene: ", "Greyling в ZNetScene: ") + (greyling != null));

            // Если префаба нет в ZNetScene, вносим его вручную и снова запрашиваем.
            if (prefab == null && jotunnPrefab != null && zns != null)
            {
                // m_namedPrefabs is read by reflection as a hash-to-prefab map. If the field is
                // missing or of another type, nothing is inserted.
                var map = AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs")?.GetValue(zns) as Dictionary<int, GameObject>;
                if (map != null)
                {
                    // GetPrefab(name) is queried again right after, and it returns the prefab only
                    // if StableHash produced the key that GetPrefab looks up.
                    map[StableHash(name)] = jotunnPrefab;
                    prefab = zns.GetPrefab(name);
                    Report(L.T("Added to ZNetScene by hand: ", "Внесён в ZNetScene вручную: ") + (prefab != null));
                }
                else Report(L.T("Field m_namedPrefabs not found", "Поле m_namedPrefabs не найдено"));
            }

            if (prefab == null) { Console.instance.Print(L.T("The Moonass prefab was not found", "Префаб Moonass не найден")); return; }

            // The spawn point is 2 m ahead of the player along their facing and 0.5 m up, with no
            // rotation.
            var pos = player.transform.position + player.transform.forward * 2f + Vector3.up * 0.5f;
            UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity);
            Report(L.T("Instance created", "Создан экземпляр"));
        }

        /// <summary>
        /// Two djb2-style accumulators (×33 then XOR) run side by side, a over characters 0, 2, 4
        /// and so on and b over 1, 3, 5 and so on. For "ab", a mixes only 'a' and b only 'b'.
        /// </summary>
        private static int StableHash(string str)
        {
            int a = 5381;
            int b = a;
            // The loop ends at the string's end or at a NUL character, and the inner break stops b
            // from reading past the last character when the length is odd.
            for (int i = 0; i < str.Length && str[i] != 0; i += 2)
            {
                a = ((a << 5) + a) ^ str[i];
                if (i == str.Length - 1 || str[i + 1] == 0) break;
                b = ((b << 5) + b) ^ str[i + 1];
            }
            // The multiply and add wrap around silently in C#'s default unchecked int arithmetic,
            // so the result can be negative.
            return a + b * 1566083941;
        }

        private static void Report(string msg)
        {
            if (Console.instance != null) Console.instance.Print("[Moonass] " + msg);
            ZenvidexPlugin.Log.LogInfo("[diag] " + msg);
        }
    }
}
