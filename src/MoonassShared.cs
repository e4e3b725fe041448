/*
 * Holds the chain data model and its text form. A ChainCell is one point with a kind, a position,
 * a condition, item filters and an optional zone; a ChainTask groups a source, a guard and routes
 * to destinations. MoonassChain writes a cell as space-separated tokens, joins cells with '|',
 * task parts with ';', and tasks with '#', and escapes fields so these delimiters cannot appear
 * inside them. Parsing drops malformed entries instead of failing. CloneTasks depends on this
 * round trip. The remaining methods build localized labels for a table dialog from the game's
 * prefab data.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Zenvidex
{
    // The numbers are stored in the chain text: keep the order.
    public enum CellKind { None, Chest, Station, Bush, Field }

    /// <summary>
    /// Condition numbers are also written into the chain text; TryParseCell accepts 0 to 4.
    /// </summary>
    public enum CellCond { None, Has, More, Less, Space }

    /// <summary>One destination of a task, with the item it carries there ("" = any).</summary>
    public struct ChainRoute
    {
        public string Item;
        public ChainCell Dst;
    }

    /// <summary>One point of a chain: a chest, station or bush (or an area around it) with its condition and item filters.</summary>
    public struct ChainCell
    {
        public CellKind Kind;
        /// <summary>
        /// ParseTasks overrides this from the cell's position in a task, whatever the token said.
        /// </summary>
        public bool Source;
        /// <summary>
        /// Vector3.zero counts as unset in IsSet.
        /// </summary>
        public Vector3 Pos;
        public CellCond Cond;
        public string Item;
        /// <summary>
        /// Threshold for More and Less. It defaults to 10 and is clamped to 0 to 9999 when parsed.
        /// </summary>
        public int Count;
        public string Id;
        /// <summary>
        /// 0 means a single object; parsing clamps it to 0 to 100.
        /// </summary>
        public float Radius;
        /// <summary>
        /// Comma-separated allow list; empty allows every item.
        /// </summary>
        public string Items;
        /// <summary>
        /// Comma-separated deny list, checked after Items.
        /// </summary>
        public string Not;
        // The zone is a square along the world axes; Radius is half its side.
        public bool Square;

        /// <summary>The radius of the sphere that holds the zone.</summary>
        public float Reach => Square ? Radius * 1.41421356f : Radius;

        /// <summary>
        /// Tests only x and z; height is ignored. Example with Radius 5, margin 1 and a point at dx
        /// 5.5, dz -6: the square accepts it (both values are within 6), but the circle rejects it
        /// because 30.25 + 36 = 66.25 &gt; 36.
        /// </summary>
        public bool Contains(Vector3 p, float margin)
        {
            float dx = p.x - Pos.x, dz = p.z - Pos.z, r = Radius + margin;
            return Square ? Mathf.Abs(dx) <= r && Mathf.Abs(dz) <= r : dx * dx + dz * dz <= r * r;
        }

        /// <summary>
        /// A cell placed exactly at the world origin also counts as unset.
        /// </summary>
        public bool IsSet => Kind != CellKind.None && Pos != Vector3.zero;

        public bool IsArea => Radius > 0f;

        /// <summary>
        /// An item must pass the allow list and must not appear in the deny list; a name in both
        /// lists is refused.
        /// </summary>
        public bool Allows(string prefab)
        {
            if (!string.IsNullOrEmpty(Items) && !InList(Items, prefab)) return false;
            if (!string.IsNullOrEmpty(Not) && InList(Not, prefab)) return false;
            return true;
        }

        public static bool InList(string list, string name)
        {
            // Wrapping in commas makes only whole entries match. "Wood" matches in
            // "Wood,FineWood", but "ood" does not; an entry padded with spaces never matches.
            return ("," + list + ",").Contains("," + name + ",");
        }

        public static ChainCell Empty(bool source)
        {
            // Strings start as "" rather than null, and Count starts at 10, the same fallback
            // TryParseCell uses.
            return new ChainCell { Kind = CellKind.None, Source = source, Item = "", Count = 10, Id = "", Items = "", Not = "" };
        }
    }

    public static class MoonassChain
    {
        /// <summary>
        /// Writes 13 tokens in the order TryParseCell reads them. Coordinates are rounded to two
        /// decimals and the radius to one, and the shape is written as q (square) or c (circle).
        /// </summary>
        public static string FormatCell(ChainCell c)
        {
            return string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "{0} {1} {2:0.##} {3:0.##} {4:0.##} {5} {6} {7} {8} {9:0.#} {10} {11} {12}",
                (int)c.Kind, c.Source ? "s" : "d", c.Pos.x, c.Pos.y, c.Pos.z,
                (int)c.Cond, Dash(c.Item), c.Count, string.IsNullOrEmpty(c.Id) ? "-" : c.Id, c.Radius,
                Dash(c.Items), Dash(c.Not), c.Square ? "q" : "c");
        }

        /// <summary>
        /// Parses one point. At least 8 tokens are required (kind, source/destination, coordinates, condition,
        /// item, count); 9th -- identifier ("-" = none), 10th -- area radius,
        /// 11th and 12th -- allowed and forbidden items ("-" = none), 13th -- zone shape ("q" = square, else circle).
        /// </summary>
        public static bool TryParseCell(string s, out ChainCell cell)
        {
            // The out value is reset first so callers get an empty cell on failure.
            cell = ChainCell.Empty(false);
            if (string.IsNullOrEmpty(s)) return false;
            // Runs of spaces are tolerated because empty entries are removed.
            string[] p = s.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (p.Length < 8) return false;
            // The range 0 to 4 matches the five CellKind members.
            if (!int.TryParse(p[0], out int kindNum) || kindNum < 0 || kindNum > 4) return false;
            if (!TryParseFloat(p[2], out float x) || !TryParseFloat(p[3], out float y) || !TryParseFloat(p[4], out float z)) return false;
            if (!int.TryParse(p[5], out int condNum) || condNum < 0 || condNum > 4) return false;
            // An unreadable count falls back to 10 instead of rejecting the cell.
            if (!int.TryParse(p[7], out int cnt)) cnt = 10;
            float rad = 0f;
            // A missing or unreadable radius gives a point cell, not a failure.
            if (p.Length > 9 && !TryParseFloat(p[9], out rad)) rad = 0f;
            // Only the token "s" marks a source. Missing optional tokens fall back to empty
            // strings or a circle.
            cell = new ChainCell
            {
                Kind = (CellKind)kindNum, Source = p[1] == "s",
                Pos = new Vector3(x, y, z), Cond = (CellCond)condNum, Item = Undash(p[6]),
                Count = Mathf.Clamp(cnt, 0, 9999), Id = (p.Length > 8 && p[8] != "-") ? p[8] : "",
                Radius = Mathf.Clamp(rad, 0f, 100f),
                Items = p.Length > 10 ? Undash(p[10]) : "", Not = p.Length > 11 ? Undash(p[11]) : "",
                Square = p.Length > 12 && p[12] == "q",
            };
            return true;
        }

        /// <summary>
        /// Invalid segments are skipped silently, so the list may be shorter than the number of '|'
        /// parts.
        /// </summary>
        public static List<ChainCell> Parse(string s)
        {
            var list = new List<ChainCell>();
            if (string.IsNullOrEmpty(s)) return list;
            foreach (string part in s.Split('|'))
                if (TryParseCell(part, out ChainCell c)) list.Add(c);
            return list;
        }

        public static string Format(List<ChainCell> cells)
        {
            var parts = new List<string>();
            foreach (ChainCell c in cells) parts.Add(FormatCell(c));
            return string.Join("|", parts.ToArray());
        }

        // Task entries: "source;guard;item>destination;..." (routes through ';'), entries through '#'.
        public static List<ChainTask> ParseTasks(string s)
        {
            var list = new List<ChainTask>();
            if (string.IsNullOrEmpty(s)) return list;
            foreach (string e in s.Split('#'))
            {
                string[] p = e.Split(';');
                // An entry needs at least a source and a guard field.
                if (p.Length < 2) continue;
                var task = new ChainTask();
                // An unreadable source drops the whole task.
                if (!TryParseCell(p[0], out ChainCell src)) continue;
                src.Source = true;
                task.Src = src;
                // An unreadable guard keeps the default empty guard, and the task survives.
                if (TryParseCell(p[1], out ChainCell guard))
                {
                    guard.Source = false;
                    task.Guard = guard;
                }
                for (int k = 2; k < p.Length; k++)
                {
                    // Since Esc encodes '>' in item fields, the first '>' separates the route item
                    // from the destination cell.
                    int gt = p[k].IndexOf('>');
                    if (gt < 0 || !TryParseCell(p[k].Substring(gt + 1), out ChainCell dst)) continue;
                    dst.Source = false;
                    task.Routes.Add(new ChainRoute { Item = Undash(p[k].Substring(0, gt)), Dst = dst });
                }
                // Keeps at least one route, matching ChainTask.New.
                if (task.Routes.Count == 0) task.Routes.Add(ChainTask.NewRoute());
                list.Add(task);
            }
            return list;
        }

        public static string FormatTasks(List<ChainTask> tasks)
        {
            var sb = new System.Text.StringBuilder();
            foreach (ChainTask t in tasks)
            {
                // One task: "source;guard;item>destination;item>destination"
                var taskText = new System.Text.StringBuilder();
                // The guard is always written, even when unset, so the second field is always
                // present on parsing.
                taskText.Append(FormatCell(t.Src)).Append(';').Append(FormatCell(t.Guard));
                foreach (ChainRoute r in t.Routes)
                    taskText.Append(';').Append(Dash(r.Item)).Append('>').Append(FormatCell(r.Dst));
                // '#' goes only between tasks; an empty list yields "".
                if (sb.Length > 0) sb.Append('#');
                sb.Append(taskText.ToString());
            }
            return sb.ToString();
        }

        /// <summary>Deep copy via the text representation.</summary>
        public static List<ChainTask> CloneTasks(List<ChainTask> tasks)
        {
            // The copy shares no lists with the input, but it carries the rounding done by
            // FormatCell.
            return ParseTasks(FormatTasks(tasks));
        }

        /// <summary>Стартовое условие пункта нового маршрута: у источников его обычно нет, а у сдач — вакантный слот.</summary>
        public static CellCond DefaultCond(CellKind kind, bool source)
        {
            // Only a destination station starts with Space; every other point starts with no
            // condition.
            return kind == CellKind.Station && !source ? CellCond.Space : CellCond.None;
        }

        // --- presentation for table dialog box (names and icons are taken from local game data) ---

        public static string ItemLabel(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return "?";
            GameObject go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            ItemDrop item = go != null ? go.GetComponent<ItemDrop>() : null;
            // Falls back to the raw prefab name when no scene exists or the prefab has no
            // ItemDrop.
            return item != null ? Localization.instance.Localize(item.m_itemData.m_shared.m_name) : prefab;
        }

        public static Sprite ItemIcon(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return null;
            GameObject go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            ItemDrop item = go != null ? go.GetComponent<ItemDrop>() : null;
            // Returns null in the same cases where ItemLabel falls back.
            return item != null ? item.m_itemData.GetIcon() : null;
        }

        public static string CondText(ChainCell c)
        {
            // An unset cell shows a dash whatever its condition.
            if (!c.IsSet) return L.T("—", "—");
            switch (c.Cond)
            {
                case CellCond.Has: return L.T("while has ", "пока есть ") + ItemLabel(c.Item);
                case CellCond.More : return L.T("while ", "пока ") + ItemLabel(c.Item) + L.T(" more than ", " больше ") + c.Count;
                case CellCond.Less : return L.T("while ", "пока ") + ItemLabel(c.Item) + L.T(" less than ", " меньше ") + c.Count;
                case CellCond.Space: return L.T("while there is room", "пока есть место");
                default: return L.T("no condition", "без условия");
            }
        }

        /// <summary>Condition of the guard point: with no condition set, there is no check.</summary>
        public static string GuardText(ChainCell c)
        {
            // An unset guard or one without a condition shows "No check".
            return c.IsSet && c.Cond != CellCond.None ? CondText(c) : L.T("No check", "Без проверки");
        }

        public static string KindName(CellKind kind, bool plural)
        {
            switch (kind)
            {
                case CellKind.Chest: return plural ? L.T("Chests", "Сундуки") : L.T("Chest", "Сундук");
                case CellKind.Station: return plural ? L.T("Stations", "Станки") : L.T("Station", "Станок");
                case CellKind.Bush: return plural ? L.T("Bushes", "Кусты") : L.T("Bush", "Куст");
                // Planting fields use the same label for singular and plural.
                case CellKind.Field: return L.T("Planting field", "Посадка (поле)");
                default: return "?";
            }
        }

        public static string ItemsText(string items)
        {
            if (string.IsNullOrEmpty(items)) return L.T("All items", "Все предметы");
            string[] p = items.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            var names = new List<string>();
            for (int i = 0; i < p.Length && i < 2; i++) names.Add(ItemLabel(p[i]));
            string s = string.Join(", ", names.ToArray());
            // Shows at most two labels. For example, "Wood,Stone,Flint,Resin" gives the two labels
            // plus " and 2 more"; in Russian the suffix is " и ещё 2".
            return p.Length <= 2 ? s : s + L.T(" and ", " и ещё ") + (p.Length - 2) + L.T(" more", "");
        }

        public static string Describe(List<ChainTask> tasks, int pairs)
        {
            int ready = 0;
            // Only Ready tasks are counted; pairs comes from the caller, and "none" is shown
            // whenever no task is ready.
            foreach (ChainTask t in tasks) if (t.Ready) ready++;
            return ready == 0 ? L.T("none", "нет") : L.F("tasks: {0}, pairs: {1}", "задач: {0}, пар: {1}", ready, pairs);
        }

        // Escapes delimiters inside fields. Since the character '%' itself is escaped, decoding returns the text completely.
        private static string Esc(string s)
        {
            // '%' is encoded first and decoded last in Unesc. So "a%20b" becomes "a%2520b" and
            // decodes back to "a%20b" instead of "a b".
            return s.Replace("%", "%25").Replace(" ", "%20").Replace("|", "%7C").Replace("#", "%23").Replace(";", "%3B").Replace(">", "%3E");
        }

        private static string Unesc(string s)
        {
            return s.Replace("%20", " ").Replace("%7C", "|").Replace("%23", "#").Replace("%3B", ";").Replace("%3E", ">").Replace("%25", "%");
        }

        /// <summary>
        /// "-" stands for an empty field in the text.
        /// </summary>
        private static string Dash(string s) { return string.IsNullOrEmpty(s) ? "-" : Esc(s); }
        private static string Undash(string s) { return s == "-" ? "" : Unesc(s); }

        /// <summary>
        /// Invariant culture keeps '.' as the decimal point, matching FormatCell on any system
        /// locale.
        /// </summary>
        private static bool TryParseFloat(string s, out float f)
        {
            return float.TryParse(s, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out f);
        }
    }

    /// <summary>
    /// One task of a chain: a source, a guard point and routes of items to destinations.
    /// </summary>
    public class ChainTask
    {
        public ChainCell Src = ChainCell.Empty(true);
        public ChainCell Guard = ChainCell.Empty(false);
        /// <summary>
        /// Item routes of the task; ParseTasks and New give at least one.
        /// </summary>
        public List<ChainRoute> Routes = new List<ChainRoute>();

        public static ChainRoute NewRoute() => new ChainRoute { Item = "", Dst = ChainCell.Empty(false) };

        /// <summary>New task with one empty route.</summary>
        public static ChainTask New()
        {
            // The collection initializer adds to the list created by the field initializer.
            return new ChainTask { Routes = { NewRoute() } };
        }

        /// <summary>
        /// A source and at least one set destination are required; the guard is optional.
        /// </summary>
        public bool Ready
        {
            get
            {
                if (!Src.IsSet) return false;
                foreach (ChainRoute r in Routes) if (r.Dst.IsSet) return true;
                return false;
            }
        }
    }
}
