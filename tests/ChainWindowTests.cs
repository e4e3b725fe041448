/*
 * Drives the chain window through the host the way a player would, then checks the text that comes
 * back. Run takes the scripted steps (placed pieces, settings, wand clicks, aims, presses,
 * dropdown choices, typed fields) and returns one output string. Replies gives the dump of each
 * "ui" step in order, so v[0], v[1] and so on follow the order of those steps. Count and Accepts
 * tally phrases across the whole output. Settings such as Max cells and Max radius are set first
 * because the window reads its limits from them.
 */
using System.Linq;
using Xunit;
using static Zenvidex.Tests.ChainSetup;
using static Zenvidex.Tests.HostRun;

namespace Zenvidex.Tests
{
    // The chain window (jobs D3-D13) run through the host as a player uses it: wand clicks, buttons, lists and fields.
    public class ChainWindowTests
    {
        // The worker's accept line: one of its three variants.
        private static int Accepts(string o) => new[] { "Me do it, master", "Me understand, me run", "Yes, master, me already carry" }.Sum(p => Count(o, "Moonass: " + p));

        /// <summary>
        /// Counts non-overlapping matches by how much text removing them all takes away: for o =
        /// "xabyab" and s = "ab", Replace leaves "xy", so (6 - 2) / 2 = 2. s must not be empty,
        /// since Replace refuses an empty search string.
        /// </summary>
        private static int Count(string o, string s) => (o.Length - o.Replace(s, "").Length) / s.Length;

        [Fact]
        public void D3_WindowOpensClosesAndTheWorkerAcceptsAChangedChain() {
            // RMB after SimpleTask and Reopen closes with nothing changed, while RMB after adding
            // a task closes a changed chain; only the second of these should add an accept line.
            string o = Run("place piece_chest_wood 4 4", "place piece_chest_wood -4 4", OpenWindow(), "ui", SimpleTask(4, 4, -4, 4),
                Reopen(), "ui", "click right", Reopen(), "press + Task (1/20)", "click right");
            string[] v = Replies(o, "ui");
            Assert.Contains("Chain: ", v[0]);
            // A fresh window already holds one blank task, so the counter reads 1/20, and My
            // chains is off while nothing is saved.
            Assert.Contains("[+ Task (1/20)]\n[Save chain]\n[My chains] (off)\n[Close]", v[0]);
            Assert.Contains("\"While\" - a check in another chest or station", v[0]);
            // Closed with Close after the change: the phrase; reopened, the same task; RMB without a change: no phrase.
            Assert.Contains("[> 1. Chest -> Chest]", v[1]);
            // Both chests at (4, 4) and (-4, 4) lie √32 ≈ 5.7 m from the player at 0 0, which is
            // shown rounded as 6 m.
            Assert.Equal(2, Count(v[1], "[Chest - 6 m]"));
            Assert.Equal(2, Accepts(o));
            // Only one accept line comes before the first "aim Moonass" in the output, so the
            // second one comes from the later RMB after + Task.
            Assert.Equal(1, Accepts(Before(o, "aim Moonass")));
        }

        [Fact]
        public void D4_TasksAreAddedSelectedMovedAndRemoved() {
            // Max cells 2 also caps the task count, so the third + Task press is refused.
            string o = Run("set Chain Max cells 2", "place piece_chest_wood 4 4", OpenWindow(), PickSource(4, 4), "press + Task (1/2)", "ui",
                "press + Task (2/2)", "press v", "ui", "press 2. Chest -> ?", "press ^ #2", "ui", "press × #2", "ui", "press ×", "ui");
            string[] v = Replies(o, "ui");
            // The first row's ^ and the last row's v are off. The new blank task is the selected
            // one (>), and the selected task gets the readiness message.
            Assert.Contains("[1. Chest -> ?]\n[^] (off)\n[v]\n[×]\n[> 2. ? -> ?]\n[^]\n[v] (off)\n[×]\nTask 2: a source and at least one destination are needed", v[0]);
            Assert.Contains("No more than 2 tasks (setting [Chain] Max cells)", o);
            // The first v pressed is task 1's own: task 1 moves down and the selection mark stays
            // with the blank task, which is now first.
            Assert.Contains("[> 1. ? -> ?]", v[1]);
            Assert.Contains("[2. Chest -> ?]", v[1]);
            // Selecting "2. Chest -> ?" by its label and pressing the second ^ brings it back to
            // the top, still selected.
            Assert.Contains("[> 1. Chest -> ?]", v[2]);
            Assert.Contains("[2. ? -> ?]", v[2]);
            // Removing row 2 frees a slot, so the counter drops to 1/2.
            Assert.Contains("[+ Task (1/2)]", v[3]);
            Assert.DoesNotContain("2. ? -> ?", v[3]);
            // With the last task gone the list shows its empty hint and the counter reads 0/2.
            Assert.Contains("No tasks. Press \"+ Task\" or \"My chains\".", v[4]);
            Assert.Contains("[+ Task (0/2)]", v[4]);
        }

        [Fact]
        public void D5_ZoneTypeShapeAndWheelSizeWithinLimits() {
            // The wheel moves the size by 1 and Shift+wheel by 5, as the traces in the asserts
            // below show.
            string o = Run("set Chain Max radius 12", OpenWindow(), "ui", "choose 1 Chests", "point Chests", "wheel 1", "wheel 1 shift", "ui",
                "wheel -1 shift", "wheel -1 shift", "wheel -1", "ui", "choose 2 Square", "point Square", "wheel -1", "ui", "wheel -1", "wheel -1", "ui",
                "press Close", Reopen(), "ui", "choose 1 Target", "ui");
            string[] v = Replies(o, "ui");
            // Both dropdowns start on Target. The source list (1) offers Bushes, and the
            // destination list (3) offers a Planting field in its place.
            Assert.Contains("dropdown 1: (Target) | Chests | Stations | Bushes", v[0]);
            Assert.Contains("dropdown 3: (Target) | Chests | Stations | Planting field", v[0]);
            // From the 10 m start seen in D6, +1 and +5 would give 16 m, so the Max radius setting
            // holds it at 12 m.
            Assert.Contains("dropdown 1: Target | (Chests) | Stations | Bushes\ndropdown 2: (Circle) | Square\n[Pick the center: radius 12 m]", v[1]);
            // Going 12 − 5 − 5 − 1 would reach 1 m, but the radius stops at 2 m.
            Assert.Contains("[Pick the center: radius 2 m]", v[2]);
            // As a square the 2 m radius becomes a 4 m side, so one notch down gives 3x3.
            Assert.Contains("[Pick the center: 3x3 m]", v[3]);
            // Two more notches would give 1x1, but the side stops at 2.
            Assert.Contains("[Pick the center: 2x2 m]", v[4]);
            // Saved at once: reopened, the square zone is there; Target turns it back into an object.
            Assert.Contains("dropdown 2: Circle | (Square)\n[Pick the center: 2x2 m]", v[5]);
            Assert.Contains("dropdown 1: (Target) | Chests | Stations | Bushes\n[Pick an object]", v[6]);
        }

        [Fact]
        public void D6_PickingAZoneCentreAndAnObjectInTheWorld() {
            // The wheel is turned while picking the centre, so the placed zone is 11 m rather than
            // the 10 m on the button.
            string o = Run("place piece_chest_wood 4 4", "place RaspberryBush -4 4", OpenWindow(), "choose 1 Chests", "press Pick the center: radius 10 m",
                "aim 4 4", "wheel 1", "click left", "ui", "press Pick an object", "aim 2 4", "click right", "ui", "choose 1 Target", PickSource(-4, 4), "ui");
            string[] v = Replies(o, "ui");
            Assert.Contains("Task 1, source: LMB - zone center (chests) on an object or on the ground. Mouse wheel - zone size (Shift - by 5 m). RMB - back", o);
            Assert.Contains("Zone size: radius 11 m", o);
            Assert.Contains("Zone placed", o);
            // The centre at 4 4 is about 5.7 m from the player, shown as 6 m.
            Assert.Contains("[radius 11 m, 6 m away]", v[0]);
            // RMB while picking: back to the window, nothing changed.
            Assert.Contains("Task 1, destination: LMB on an object (chest or station). RMB - cancel", o);
            Assert.Contains("[Pick an object]", v[1]);
            Assert.Contains("Object picked", o);
            // Picking the bush as source replaces the chest zone, and the task label turns to
            // Bush.
            Assert.Contains("[Bush: Raspberries - 6 m]", v[2]);
            Assert.Contains("[> 1. Bush -> ?]", v[2]);
        }

        [Fact]
        public void D6_PickingRefusals() {
            // Pieces placed with "other" belong to someone else. The guardstone at 20 0 covers the
            // chest at 18 2 and the ground at 20 2.
            string o = Run("place piece_chest_private -4 4 other", "place dverger_guardstone 20 0 other", "place piece_chest_wood 18 2", "place RaspberryBush 4 4",
                OpenWindow(), "press Pick the source first", "press —", "press Pick an object", "aim 1 4", "click left", "aim 4 4", "click left",
                "press Pick an object", "aim 1 4", "click left", "aim 4 4", "click left", "aim -4 4", "click left", "aim 18 2", "click left", "click right",
                "choose 3 Chests", "press Pick the center: radius 10 m", "aim 100 0", "click left", "aim 20 2", "click left", "click right",
                "press Pick a chest or station to check", "aim 4 4", "click left", "click right", "press No check");
            Assert.Contains("> press Pick the source first\nPick the source first", o);
            Assert.Contains("> press —\nPick an object or a zone first", o);
            // Ground at 1 4 is refused as a source. The next click, on the bush at 4 4, is the
            // only pick that succeeds.
            Assert.Contains("> click left\nAim at a chest, station or plant", o);
            Assert.Contains("> click left\nAim at a chest or station", o);
            // One refusal comes from the destination pick and one from the check pick, both aimed
            // at the bush.
            Assert.Equal(2, Count(o, "A plant can only be a source. Pick a chest or a station"));
            Assert.Contains("No access: this is someone else's private chest", o);
            Assert.Contains("Aim at the ground or an object", o);
            // The chest at 18 2 and the zone centre at 20 2 both lie in the guarded area, so both
            // are refused.
            Assert.Equal(2, Count(o, "\nNo access: someone else's protected area is here"));
            Assert.Contains("> press No check\nPick the object to check first", o);
            // Every click except the bush as source was refused.
            Assert.Equal(1, Count(o, "Object picked"));
        }

        [Fact]
        public void D7_SourceItemFilterWindow() {
            // Coal and Tin are ticked after returning to page 1, and then the search field is
            // typed into.
            string o = Run("place piece_chest_wood 4 4", "store 4 4 Wood 5", OpenWindow(), PickSource(4, 4), "press All items", "ui", "press >", "ui",
                "press <", "press [ ] Wood", "press [ ] Coal", "press [ ] Tin", "type 1 ore", "ui", "type 1 zzz", "ui", "press Done", "ui",
                "press Wood, Coal and 1 more", "press All items", "press Done", "ui");
            string[] v = Replies(o, "ui");
            // The list holds 15 items although the chest holds only Wood.
            Assert.Contains("Task 1: which items to take\nfield 1: \nFound: 15 of 15\n[[ ] Wood]", v[0]);
            Assert.Contains("Page 1/2", v[0]);
            Assert.Contains("[[ ] Yggdrasil wood]", v[1]);
            Assert.Contains("Page 2/2", v[1]);
            // The search keeps the names that contain "ore" and reports them against the full 15.
            Assert.Contains("Found: 2 of 15\n[[ ] Copper ore]\n[[ ] Tin ore]", v[2]);
            Assert.Contains("Nothing matches the search.", v[3]);
            // The button names the first two picks and counts the rest.
            Assert.Contains("Items\n[Wood, Coal and 1 more]", v[4]);
            // All items clears the picks.
            Assert.Contains("Items\n[All items]", v[5]);
        }

        [Fact]
        public void D8_DestinationsWithTheirItems() {
            // Dropdowns 2 and 4 are the item choices of the first and second destination. +
            // Destination is pressed until its 6/6 press is refused, and then four rows are
            // removed.
            string o = Run("place piece_chest_wood 4 4", "place piece_chest_wood -4 4", "place smelter -4 -4", OpenWindow(), PickSource(4, 4),
                PickDestination(0, -4, 4), PickDestination(1, -4, -4), "ui", "choose 2 Wood", "ui", "choose 4 Search in the list...", "ui",
                "press Copper ore", "ui", "press + Destination (2/6)", "press + Destination (3/6)", "press + Destination (4/6)", "press + Destination (5/6)",
                "press + Destination (6/6)", "press × #7", "press × #6", "press × #5", "press × #4", "ui");
            string[] v = Replies(o, "ui");
            // The two destination kinds are joined in the task label.
            Assert.Contains("[> 1. Chest -> Chest/Station]", v[0]);
            Assert.Contains("dropdown 2: Search in the list... | (Any item) | Black marble | Carrot", v[0]);
            // A smelter destination lists what it accepts: its ores and its fuel.
            Assert.Contains("dropdown 4: Search in the list... | (Any item) | Coal | Copper ore | Tin ore", v[0]);
            // The smelter row's condition starts as "while there is room".
            Assert.Contains("[Smelter - 6 m]\n[while there is room]", v[0]);
            // Once one route takes Wood, the other routes read "Everything else" where they had
            // "Any item".
            Assert.Contains("dropdown 2: Search in the list... | Everything else | Black marble", v[1]);
            Assert.Contains("| (Wood) |", v[1]);
            Assert.Contains("dropdown 4: Search in the list... | (Everything else) | Coal | Copper ore", v[1]);
            // The search window for the smelter shows only its three accepted items, plus the
            // Everything else choice.
            Assert.Contains("Task 1: which item goes to this destination\nfield 1: \nFound: 3 of 3\n[Coal]\n[Copper ore]\n[Tin ore]", v[2]);
            Assert.Contains("[Everything else / any]", v[2]);
            Assert.Contains("dropdown 4: Search in the list... | Everything else | Coal | (Copper ore) | Tin ore", v[3]);
            // The press at 6/6 would add a seventh destination, so it is refused.
            Assert.Contains("No more than 6 destinations in a task", o);
            // After the four rows are removed the counter is back at 2/6.
            Assert.Contains("[+ Destination (2/6)]", v[4]);
        }

        [Fact]
        public void D9_WhileCheckRow() {
            // The check is picked without any source or destination set.
            string o = Run("place piece_chest_wood 4 4", OpenWindow(), "press Pick a chest or station to check", "aim 4 4", "click left", "ui",
                "choose 1 While less", "press Done", "ui", "press × #3", "ui");
            string[] v = Replies(o, "ui");
            Assert.Contains("Task 1, check: LMB on an object (chest or station). RMB - cancel", o);
            // Picking the check object opens its window at once, starting at No check.
            Assert.Contains("Task 1: \"while\" check\ndropdown 1: (No check) | While has | While more | While less\n[Done]", v[0]);
            // With only While less chosen, the check shows the first listed item, Black marble,
            // and a count of 10.
            Assert.Contains("While\n[Check: Chest - 6 m]\n[while Black marble less than 10]", v[1]);
            // The third × clears the check, and the row returns to its pick button with No check.
            Assert.Contains("While\n[Pick a chest or station to check]\n[No check]", v[2]);
        }

        [Fact]
        public void D10_ConditionWindowPerCellKind() {
            // The count steps are +10, +1, −1, −10, −10, which trace to 0 and then stop at 0.
            string o = Run("place piece_chest_wood 4 4", "place smelter -4 -4", "store 4 4 Wood 5", "store 4 4 Hammer 1", OpenWindow(), PickSource(4, 4),
                PickDestination(0, -4, -4), "press no condition", "ui", "choose 1 While more", "press +10", "press +1", "press -1", "press -10", "press -10", "ui",
                "choose 2 Hammer", "ui", "press Done", "press while there is room", "ui", "press Done", "choose 1 Stations", "press no condition", "ui");
            string[] v = Replies(o, "ui");
            Assert.Contains("Task 1: source condition\ndropdown 1: (No condition) | While has | While more | While less\n[Done]", v[0]);
            // The item choice starts on Wood, with Hammer next, both from the chest.
            Assert.Contains("dropdown 2: (Wood) | Hammer |", v[1]);
            Assert.Contains("[-10]\n[-1]\n0\n[+1]\n[+10]", v[1]);
            Assert.Contains("dropdown 2: Wood | (Hammer) |", v[2]);
            // The dropdown shows Hammer, but the condition is refused and keeps Wood.
            Assert.Contains("Cannot be carried: this item does not stack. The condition keeps: Wood.", v[2]);
            // A smelter destination offers no While has or While more, and it starts on While
            // there is room.
            Assert.Contains("Task 1: destination condition\ndropdown 1: No condition | (While there is room) | While less", v[3]);
            // When the source is switched to a Stations zone, its condition window has nothing to
            // set.
            Assert.Contains("Task 1: source condition\nThis cell has no conditions: a station or plants as a source give everything it has.", v[4]);
        }

        [Fact]
        public void D11_FavouritesAreListedFirst() {
            // "right" is a right click, which stars an item or, on a starred item, takes the star
            // off.
            string o = Run("place piece_chest_wood 4 4", OpenWindow(), PickSource(4, 4), "press All items", "press [ ] Tin right", "ui", "press Done",
                "press Any item", "press Coal right", "ui", "press Close", Reopen(), "ui", "press All items", "press [ ] * Tin right", "press Done", "ui");
            string[] v = Replies(o, "ui");
            // The starred Tin leads the list, ahead of alphabetic Black marble.
            Assert.Contains("Found: 15 of 15\n[[ ] * Tin]\n[[ ] Black marble]", v[0]);
            // Coal is starred from the destination dropdown. Starred items come first, then the
            // rest.
            Assert.Contains("dropdown 2: Search in the list... | (Any item) | * Coal | * Tin | Black marble", v[1]);
            // Kept with the player: the same after closing and reopening; a second RMB takes it off.
            Assert.Contains("| (Any item) | * Coal | * Tin | Black marble", v[2]);
            // The second right click on Tin removed its star, and Coal keeps its star.
            Assert.Contains("| (Any item) | * Coal | Black marble", v[3]);
        }

        [Fact]
        public void D12_SaveTheChain() {
            // One press more than the 8-chain limit.
            string[] saves = Enumerable.Repeat("press Save chain", 9).ToArray();
            string o = Run("place piece_chest_wood 4 4", OpenWindow(), "press Save chain", PickSource(4, 4), saves, "ui");
            // The press before any source is picked is refused.
            Assert.Contains("Nothing to save: the chain has no tasks with a source", o);
            Assert.Contains("Saved: \"Chain 1\"", o);
            Assert.Contains("Saved: \"Chain 8\"", o);
            Assert.Contains("You can keep at most 8 chains: delete one in \"My chains\"", o);
            // After saving, My chains has no (off) mark.
            Assert.Contains("[My chains]\n", Replies(o, "ui")[0]);
        }

        [Fact]
        public void D13_MyChainsAddOrDelete() {
            // The saved chain holds the one task from SimpleTask.
            string o = Run("place piece_chest_wood 4 4", "place piece_chest_wood -4 4", OpenWindow(), SimpleTask(4, 4, -4, 4), Reopen(),
                "press Save chain", "press My chains", "ui", "press Chain 1 (tasks: 1)", "ui", "press My chains", "press ×", "ui");
            string[] v = Replies(o, "ui");
            // Each saved chain lists its task labels under its name and its × button.
            Assert.Contains("My chains\n[Chain 1 (tasks: 1)]\n[×]\n1. Chest -> Chest\n[Back]", v[0]);
            Assert.Contains("Added: \"Chain 1\"", o);
            // Adding appends the chain's task after the existing one and selects it.
            Assert.Contains("[1. Chest -> Chest]", v[1]);
            Assert.Contains("[> 2. Chest -> Chest]", v[1]);
            // Deleting the only saved chain turns My chains off again, and the window keeps both
            // tasks (2/20).
            Assert.Contains("[+ Task (2/20)]\n[Save chain]\n[My chains] (off)", v[2]);
        }
    }
}
