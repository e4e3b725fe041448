// The host's input lines: the game's part of what a player does (see README.md).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Zenvidex;

namespace ZenvidexHost
{
    /// <summary>
    /// Turns one host input line into game actions and prints what came of them through
    /// Engine.Output. The window commands (ui, press, point, choose, type) all walk the same Window
    /// listing, so their labels and 1-based numbers match what ui prints. _pointed is the only
    /// state kept from one line to the next.
    /// </summary>
    public static class Commands
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        private static GameObject _pointed;

        /// <summary>
        /// The first word picks the command and later words are read by position. A line with too
        /// few words therefore throws, as an IndexOutOfRangeException or a parse error, and the
        /// reading loop in Program reports it as a host error. Empty entries are dropped, so extra
        /// spaces between words do not matter.
        /// </summary>
        public static void Run(string line) {
            if (line.Length == 0) return;
            string[] a = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            Player p = Player.m_localPlayer;
            // A trailing word "shift" makes click, key and wheel hold AltPlace first. A line of
            // one word is never shifted.
            bool shift = a.Length > 1 && a[a.Length - 1] == "shift";
            switch (a[0]) {
                // wait returns at once, so no extra 0.1 s follows its frames; "wait 1" runs 20
                // frames of 0.05 s.
                case "wait": Program.Frames(F(a[1])); return;
                // The third argument to Place is true unless a fifth word is exactly "other". A
                // null result is reported as an unknown prefab.
                case "place": Say(GameWorld.Place(a[1], Ground(a[2], a[3]), a.Length < 5 || a[4] != "other") != null ? "Placed " + a[1] : "Unknown prefab " + a[1]); break;
                case "remove": Remove(Ground(a[1], a[2])); break;
                // The chest is the nearest Container within 2 m measured flat. With none, the
                // inventory is null and Store says so.
                case "store": Store(Near<Container>(Ground(a[1], a[2]), 2f)?.GetInventory(), a[3], int.Parse(a[4])); break;
                case "give": Say(p.GetInventory().AddItem(a[1], a.Length > 2 ? int.Parse(a[2]) : 1) ? "Given " + a[1] : "Could not give " + a[1]); break;
                case "craft": p.Craft(a[1], out string msg); Say(msg); break;
                case "equip": Say(p.EquipItem(Item(p, a[1])) ? "Equipped " + a[1] : "Cannot equip " + a[1]); break;
                case "use": Say(p.UseItemOn(p.GetHoverObject(), Item(p, a[1])) ? "Used " + a[1] : "Nothing took " + a[1]); break;
                case "goto": p.transform.position = Ground(a[1], a[2]); GameCamera.instance.Follow(); break;
                // With one argument it aims half a metre above the nearest object of that prefab.
                // Nearest uses First, so a prefab with no object in the scene throws
                // InvalidOperationException.
                case "aim": GameCamera.instance.Aim(a.Length == 2 ? Nearest(p, a[1]) + Vector3.up * 0.5f : Ground(a[1], a[2])); break;
                case "click":
                    Hold(shift);
                    // right maps to Block, middle to SecondaryAttack, and any other word to
                    // Attack.
                    ZInput.Press(a[1] == "right" ? "Block" : a[1] == "middle" ? "SecondaryAttack" : "Attack");
                    // The attack counter is compared before and after 0.1 s of frames (two of 0.05
                    // s), so a swing is reported only if one started. The case returns, so the
                    // common wait below is not added again.
                    int swings = p.m_attackCount;
                    Program.Frames(0.1f);
                    if (p.m_attackCount > swings) Say("The player attacks");
                    return;
                case "key": Hold(shift); ZInput.Press(a[1]); break;
                case "wheel":
                    // Only one frame runs after the scroll before the camera distance is read, and
                    // the case skips the common wait.
                    Hold(shift); ZInput.Scroll(F(a[1])); Engine.Frame(Program.FrameTime);
                    Say(string.Format(Inv, "Camera distance {0:0.##} m", GameCamera.instance.m_distance));
                    return;
                case "cultivate": Heightmap.Cultivate(Ground(a[1], a[2]), F(a[3])); break;
                case "hover": Hover(p); break;
                case "look": Look(p, a.Length > 1 ? F(a[1]) : 20f); break;
                case "ui": Ui(); break;
                case "press": {
                    // press LABEL [#N] [right]: #N = the N-th control with that label, in the order `ui` prints them.
                    bool right = a[a.Length - 1] == "right";
                    // Example: "press Build #2 right" gives right = true and end = 3. a[2] is
                    // "#2", so nth = 2, end = 2, and the label is just "Build". The end > 2 test
                    // keeps at least one label word, so "press #2" looks for a control labelled
                    // "#2".
                    int end = a.Length - (right ? 1 : 0), nth = 1;
                    // A failed TryParse sets nth to 0 through its out argument, hence the else
                    // that resets it to 1.
                    if (end > 2 && a[end - 1].StartsWith("#") && int.TryParse(a[end - 1].Substring(1), out nth)) end--; else nth = 1;
                    Press(string.Join(" ", a.Skip(1).Take(end - 1)), right, nth);
                    break;
                }
                case "choose": Choose(int.Parse(a[1]), string.Join(" ", a.Skip(2))); break;
                case "type": Type(int.Parse(a[1]), string.Join(" ", a.Skip(2))); break;
                case "point": Point(string.Join(" ", a.Skip(1))); break;
                case "set": Set(a); break;
                // Any other first word goes whole to the game's console as a console command.
                default: Console.instance.TryRunCommand(line); break;
            }
            // The common wait: 0.1 s is two frames, since Program.Frames rounds 0.1 / 0.05.
            Program.Frames(0.1f);
        }

        /// <summary>
        /// Invariant culture, so "1.5" parses the same on any system. Text that is not a number
        /// throws FormatException.
        /// </summary>
        private static float F(string s) => float.Parse(s, Inv);
        private static void Say(string s) => Engine.Output(s);

        // Puts n items into the chest's inventory and says how many went in.
        private static void Store(Inventory inv, string prefab, int n) {
            if (inv == null) { Say("No chest there"); return; }
            // Every stack in the chest is totalled before and after, so a partial add shows:
            // asking for 10 when only 6 fit gives "Stored 6 of 10".
            int before = inv.GetAllItems().Sum(i => i.m_stack);
            inv.AddItem(prefab, n);
            int stored = inv.GetAllItems().Sum(i => i.m_stack) - before;
            Say(stored == n ? "Stored" : "Stored " + stored + " of " + n + " (no room or no such item)");
        }
        private static void Hold(bool shift) { if (shift) ZInput.Hold("AltPlace"); }
        /// <summary>
        /// x and z with at most one decimal: (12.34, 0, -4) gives "12.3 -4".
        /// </summary>
        private static string P(Vector3 v) => string.Format(Inv, "{0:0.#} {1:0.#}", v.x, v.z);
        private static string Name(GameObject go) => ZNetView.GetPrefabName(go.name);

        /// <summary>
        /// The height comes from the terrain when Heightmap has one there; otherwise y stays 0.
        /// </summary>
        private static Vector3 Ground(string x, string z) {
            var v = new Vector3(F(x), 0f, F(z));
            if (Heightmap.GetHeight(v, out float h)) v.y = h;
            return v;
        }

        // The hammer's remove: the building piece standing there is taken down.
        private static void Remove(Vector3 at) {
            // Finds the nearest Piece within 1 m measured flat. The message is built before the
            // object is destroyed, while its name can still be read.
            Piece pc = Near<Piece>(at, 1f);
            Say(pc != null ? "Removed " + Name(pc.gameObject) : "No piece there");
            if (pc != null) ZNetScene.instance.Destroy(pc.gameObject);
        }

        /// <summary>
        /// Returns the first inventory stack whose drop prefab has that name, or null; equip and
        /// use then receive null.
        /// </summary>
        private static ItemDrop.ItemData Item(Player p, string prefab) =>
            p.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab);

        /// <summary>
        /// Scans every object of type T in the scene, keeps those within r metres measured flat,
        /// and returns the nearest, or null if none.
        /// </summary>
        private static T Near<T>(Vector3 at, float r) where T : Component =>
            UnityEngine.Object.FindObjectsByType<T>(FindObjectsSortMode.None).Where(c => Flat(c.transform.position, at) <= r)
                .OrderBy(c => Flat(c.transform.position, at)).FirstOrDefault();

        // aim PREFAB: the nearest object of that prefab.
        private static Vector3 Nearest(Player p, string prefab) =>
            UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None).Where(v => Name(v.gameObject) == prefab)
                .OrderBy(v => Flat(v.transform.position, p.transform.position)).First().transform.position;

        /// <summary>
        /// Distance on the ground plane with height ignored: (0, 5, 0) to (3, 0, 4) gives 5.
        /// </summary>
        private static float Flat(Vector3 a, Vector3 b) => new Vector2(a.x - b.x, a.z - b.z).magnitude;

        private static void Hover(Player p) {
            GameObject go = p.GetHoverObject();
            Hoverable h = go != null ? go.GetComponentInParent<Hoverable>() : null;
            // Three cases: nothing hit; a hit with no Hoverable above it, named by its root
            // object's prefab; or the localized hover text.
            Say(go == null ? "Nothing under the aim" : h == null ? "Aim: " + Name(go.transform.root.gameObject) : "Hover: " + Localization.instance.Localize(h.GetHoverText()));
        }

        private static string Items(Inventory inv) =>
            string.Join(", ", inv.GetAllItems().Select(i => (i.m_dropPrefab != null ? i.m_dropPrefab.name : i.m_shared.m_name) + " x" + i.m_stack));

        // What stands near the player: each object with its contents, items on the ground, workers and houses.
        private static void Look(Player p, float r) {
            Vector3 me = p.transform.position;
            Say("Player at " + P(me) + ": [" + Items(p.GetInventory()) + "]");
            // Lists every networked object within r except the player, nearest first; r is 20 m
            // unless the look line gives one.
            foreach (ZNetView v in UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None)
                         .Where(v => v.gameObject != p.gameObject && Flat(v.transform.position, me) <= r).OrderBy(v => Flat(v.transform.position, me))) {
                GameObject go = v.gameObject;
                string s = Name(go) + " at " + P(go.transform.position);
                // Scale is read from x alone and printed only when it differs from 1 by more than
                // 0.001.
                if (Mathf.Abs(go.transform.localScale.x - 1f) > 0.001f) s += string.Format(Inv, " scale {0:0.##}", go.transform.localScale.x);
                if (go.GetComponent<Container>() is Container c) s += ": [" + Items(c.GetInventory()) + "]";
                // Smelter state comes from the ZDO keys "fuel" and "queued", with 0 when unset;
                // pickables below report the "picked" flag the same way.
                if (go.GetComponent<Smelter>() is Smelter sm && v.GetZDO() is ZDO z)
                    s += string.Format(Inv, ": fuel {0:0.#}, queued {1}", z.GetFloat("fuel", 0f), z.GetInt("queued", 0));
                if (go.GetComponent<ItemDrop>() is ItemDrop d) s += ": x" + d.m_itemData.m_stack;
                if (go.GetComponent<Pickable>() is Pickable pk && v.GetZDO() is ZDO pz) s += pz.GetBool("picked", false) ? ": picked" : ": ready";
                // The hover text is joined onto one line, with each newline becoming " | ".
                if (go.GetComponent<MoonassWorker>() != null || go.GetComponent<MoonassHouse>() != null)
                    s += ": " + Localization.instance.Localize(go.GetComponent<Hoverable>()?.GetHoverText()).Replace("\n", " | ");
                Say(s);
            }
            // LineRenderers that loop count as rings and the rest as lines.
            var drawn = UnityEngine.Object.FindObjectsByType<LineRenderer>(FindObjectsSortMode.None);
            Say("Drawn on the ground: rings " + drawn.Count(l => l.loop) + ", lines " + drawn.Count(l => !l.loop));
        }

        // ---- the open window ----
        private static IEnumerable<GameObject> Window() {
            // Returns every descendant of the front GUI root in GetComponentsInChildren order,
            // without the root itself, or nothing when there is no root. ui, press and point all
            // number controls by this order.
            GameObject root = GUIManager.CustomGUIFront;
            return root == null ? Enumerable.Empty<GameObject>() : root.GetComponentsInChildren<Transform>().Select(t => t.gameObject).Where(g => g != root);
        }
        /// <summary>
        /// &amp;&amp; binds tighter than ||. A component counts if it exists and sits under no
        /// Dropdown, or if it is itself a Dropdown. GetComponentInParent also finds the component's
        /// own object, so a Dropdown fails the first test and needs the second, while its option
        /// rows and inner fields stay out. List index plus one is the number that ui prints and
        /// that choose and type accept.
        /// </summary>
        private static List<T> All<T>() where T : Component => Window().Select(g => g.GetComponent<T>()).Where(c => c != null && c.GetComponentInParent<Dropdown>() == null || c is Dropdown).ToList();
        // A "<" turned a quarter round is what the player sees as an up (^) or down (v) arrow.
        private static string Label(GameObject go) {
            Text t = go.GetComponentInChildren<Text>();
            // z is matched within 1 degree, wrapping around 360. An object with no Text gets an
            // empty label.
            float z = t != null ? t.transform.localEulerAngles.z : 0f;
            return t == null ? "" : t.text == "<" && Mathf.Abs(Mathf.DeltaAngle(z, 270f)) < 1f ? "^" : t.text == "<" && Mathf.Abs(Mathf.DeltaAngle(z, 90f)) < 1f ? "v" : Shown(t.text);
        }

        // Text as drawn: Unity's rich-text tags (<b>, <i>, <size=..>, <color=..>) style it and are not shown.
        private static string Shown(string s) => Regex.Replace(s ?? "", "</?(b|i|size|color)(=[^>]*)?>", "");

        private static void Ui() {
            var drops = All<Dropdown>();
            var fields = All<InputField>();
            foreach (GameObject go in Window()) {
                // Each object gives one line, from the first test it passes: a button outside
                // dropdowns, marked off when not interactable; a dropdown, with the selected
                // option in parentheses; an input field with its text; or visible, non-empty text
                // inside none of those controls.
                if (go.GetComponent<Button>() is Button b && go.GetComponentInParent<Dropdown>() == null)
                    Say("[" + Label(go) + "]" + (b.interactable ? "" : " (off)"));
                else if (go.GetComponent<Dropdown>() is Dropdown d)
                    Say("dropdown " + (drops.IndexOf(d) + 1) + ": " + string.Join(" | ", d.options.Select((o, i) => i == d.value ? "(" + Shown(o.text) + ")" : Shown(o.text))));
                else if (go.GetComponent<InputField>() is InputField f)
                    Say("field " + (fields.IndexOf(f) + 1) + ": " + f.text);
                else if (go.GetComponent<Text>() is Text t && t.isActiveAndEnabled && go.GetComponentInParent<Button>() == null
                         && go.GetComponentInParent<Dropdown>() == null && go.GetComponentInParent<InputField>() == null && t.text != "")
                    Say(Shown(t.text));
            }
        }

        private static GameObject Control(string label, int nth = 1) =>
            Window().Where(g => (g.GetComponent<Button>() != null || g.GetComponent<Dropdown.DropdownItem>() != null) && Label(g) == label).Skip(nth - 1).FirstOrDefault()
            ?? Window().Where(g => g.GetComponent<Text>() is Text t && Shown(t.text) == label).Skip(nth - 1).FirstOrDefault();

        private static void Press(string label, bool right, int nth) {
            GameObject go = Control(label, nth);
            if (go == null) { Say("No control " + label); return; }
            Pointer.Click(go, right ? PointerEventData.InputButton.Right : PointerEventData.InputButton.Left);
        }

        private static void Point(string label) {
            // The previous target gets its exit before a new one is looked up, so at most one
            // control is pointed at. If the lookup fails, _pointed is left null.
            if (_pointed != null) Pointer.Exit(_pointed);
            // Otherwise it takes the first dropdown whose caption reads the label.
            _pointed = Control(label) ?? Window().FirstOrDefault(g => g.GetComponent<Dropdown>() is Dropdown d && Shown(d.captionText?.text) == label);
            if (_pointed != null) Pointer.Enter(_pointed); else Say("No control " + label);
        }

        private static void Choose(int n, string option) {
            var drops = All<Dropdown>();
            // n is 1-based, as ui prints it.
            if (n < 1 || n > drops.Count) { Say("No dropdown " + n); return; }
            // Picks the first option whose shown text equals the words; setting value selects it.
            int i = drops[n - 1].options.FindIndex(o => Shown(o.text) == option);
            if (i < 0) Say("No option " + option); else drops[n - 1].value = i;
        }

        private static void Type(int n, string text) {
            var fields = All<InputField>();
            if (n < 1 || n > fields.Count) { Say("No field " + n); return; }
            fields[n - 1].text = text;
            fields[n - 1].EndEdit();
        }

        // set SECTION KEY VALUE: keys and values may hold spaces, so the first key that exists wins.
        private static void Set(string[] a) {
            // Keys are tried from one word upward. For "set General Max workers 5", i = 3 tries
            // key "Max" with value "workers 5", then i = 4 tries "Max workers" with value "5". The
            // section is always the second word alone, and a line of fewer than four words never
            // enters the loop.
            ConfigFile cfg = UnityEngine.Object.FindObjectOfType<ZenvidexPlugin>().Config;
            for (int i = 3; i < a.Length; i++)
                if (cfg.TryGetEntry(a[1], string.Join(" ", a.Skip(2).Take(i - 2)), out ConfigEntryBase e)) {
                    e.SetSerializedValue(string.Join(" ", a.Skip(i)));
                    Say("[" + a[1] + "] " + e.Key + " = " + e.GetSerializedValue());
                    return;
                }
            Say("No setting " + string.Join(" ", a.Skip(1)));
        }
    }
}
