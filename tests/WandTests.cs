/*
 * Plays the wand through the host as typed input and checks what each step printed. The static
 * imports let Run, Lines, Reply and ChainSetup's Wand be named bare, and Run flattens the House
 * and Worker arrays and the Lines(...) groups in order. Most checks use Reply(o, line, nth), which
 * takes the text between the nth echo of that exact line and the next echo, so each assertion is
 * tied to one step. The nth count includes echoes from House and Worker, and "click left shift"
 * never counts as "click left" because the echo is matched together with its newline.
 */
using Xunit;
using static Zenvidex.Tests.ChainSetup;
using static Zenvidex.Tests.HostRun;

namespace Zenvidex.Tests
{
    // The wand as a player uses it: crafted, equipped, clicked on workers and houses (jobs A3, C1-C10, D1, D2, G1-G7).
    public class WandTests
    {
        // A Moonass House in front of the player at 0 0.
        private static readonly string[] House = { "give Wood 10", "give Resin 4", "give Thistle 2", "click right", "press Build a Moonass House", "aim 0 5", "click left" };
        // A worker 2 m in front of the player, and the aim on it.
        private static readonly string[] Worker = { "moonass_spawn", "aim Moonass" };

        [Fact]
        public void WandIsCraftedFromKnownRecipeAndNotWithTooLittle() {
            string o = Run("give Wood 5", "craft MoonassWand", "look 1", "give Resin 2", "give Thistle 1", "craft MoonassWand", "look 1");
            // A3/C9: Resin and Thistle were never seen, yet the recipe is known; nothing crafted, the wood kept.
            Assert.Contains("Missing: Resin 0/2, Thistle 0/1", Reply(o, "craft MoonassWand"));
            Assert.Contains("Player at 0 0: [Wood x5]", Reply(o, "look 1"));
            Assert.Contains("Crafted Moon Wand", Reply(o, "craft MoonassWand", 2));
            Assert.Contains("Player at 0 0: [MoonassWand x1]", Reply(o, "look 1", 2));
        }

        [Fact]
        public void WandDoesNotAttackAndUnequippingClosesEverything() {
            string o = Run(Wand, Worker, Lines("give Hammer 1", "click left", "ui", "look 3", "equip Hammer", "ui", "look 3", "click left"));
            // C8: the wand's click opens the chain window (C1) and swings nothing; the hammer swings.
            Assert.DoesNotContain("The player attacks", Reply(o, "click left"));
            Assert.Contains("Chain: ", Reply(o, "ui"));
            Assert.Contains("rings 1, lines 0", Reply(o, "look 3"));
            // With the hammer equipped nothing is open: the echo is followed at once by the next
            // "> ", Replies cuts at index 0, and the reply is empty.
            Assert.Equal("", Reply(o, "ui", 2));
            Assert.Contains("rings 0, lines 0", Reply(o, "look 3", 2));
            Assert.Contains("The player attacks", Reply(o, "click left", 2));
        }

        [Fact]
        public void LeftClickOnWorkerOpensItsChainWindow() {
            string o = Run(Wand, Lines("moonass_spawn", "aim 3 3", "click left", "aim Moonass", "click left", "ui"));
            Assert.Contains("LMB on a worker opens the task chain window", Reply(o, "click left"));
            string ui = Reply(o, "ui");
            // The ^ holds because a reply starts right after the echo's newline; the window shows
            // one task whose source and destination are both unset.
            Assert.Matches(@"^Chain: \w+\n\[> 1\. \? -> \?\]", ui);
            Assert.Contains("[+ Task (1/20)]", ui);
        }

        [Fact]
        public void ShiftLeftClickResetsTheChain() {
            string o = Run(Wand, Worker, Lines("click left", "choose 1 Chests", "click right", "wait 0.1", "click left shift", "click left", "ui"));
            Assert.Matches(@"\w+: chain reset", Reply(o, "click left shift"));
            // The plain click after the reset reopens the window, which again shows one unset task
            // although Chests was chosen before.
            Assert.Contains("[> 1. ? -> ?]", Reply(o, "ui"));
        }

        [Fact]
        public void MiddleClickTogglesFollowingAndTheWorkerFollows() {
            // Three middle clicks: follow, release, follow again. The first look 4 after goto 10
            // 10 lists no worker; after wait 3 it lists it as following.
            string o = Run(Wand, Worker, Lines("click middle", "click middle", "click middle", "goto 10 10", "look 4", "wait 3", "look 4"));
            Assert.Contains(": follows you. MMB on it again to let it go", Reply(o, "click middle"));
            Assert.Contains(": no longer follows you, went back to the chain", Reply(o, "click middle", 2));
            Assert.Contains(": follows you.", Reply(o, "click middle", 3));
            Assert.DoesNotContain("Moonass at", Reply(o, "look 4"));
            Assert.Contains("follows Player", Reply(o, "look 4", 2));
        }

        [Fact]
        public void RightClickAwayFromHousesOpensTheWandMenu() {
            string ui = Reply(Run(Wand, Lines("click right", "ui")), "ui");
            Assert.StartsWith("Moon Wand\nLMB on a Moonass or Karlan - the chain window\n", ui);
            Assert.Contains("LMB on a house - summon (Zenvidex up to 6, Karlans up to 6)", ui);
            // EndsWith needs the trailing newline: a reply keeps its last line's newline before
            // the next echo.
            Assert.EndsWith("[Build a Moonass House]\n[Build a Karlan House]\n[Close]\n", ui);
        }

        [Fact]
        public void HousesAreBuiltFromTheMenuForTheirCost() {
            string o = Run(Wand, House, Lines("look 1", "give BlackMarble 10", "give YggdrasilWood 10", "give Sap 4", "aim 5 0",
                "click right", "press Build a Karlan House", "wait 0.1", "click left", "look 10"));
            Assert.Contains("Moonass House: Wood ×10, Resin ×4, Thistle ×2. LMB - place, RMB - cancel", Reply(o, "press Build a Moonass House"));
            Assert.Contains("Moonass House built", Reply(o, "click left"));
            Assert.Contains("Player at 0 0: [MoonassWand x1]", Reply(o, "look 1"));
            Assert.Contains("Karlan House: Black marble ×10, Yggdrasil wood ×10, Sap ×4", Reply(o, "press Build a Karlan House"));
            // House holds one "click left", so the second echo of it is the Karlan House
            // placement.
            Assert.Contains("Karlan House built", Reply(o, "click left", 2));
            string look = Reply(o, "look 10");
            // The trailing \n keeps this from matching a longer inventory; both house costs were
            // spent in full.
            Assert.Contains("Player at 0 0: [MoonassWand x1]\n", look);
            Assert.Matches(@"MoonassHouse at \S+ \S+ scale 0.7: Moonass House \| Built by: Player \| Zenvidex outside: 0/6", look);
            Assert.Matches(@"KarlanHouse at \S+ \S+ scale 0.8: Karlan House \| Built by: Player \| Karlans outside: 0/6", look);
        }

        [Fact]
        public void HouseSummonsRecallsAndIsDismantledWithRefund() {
            // The clicks after the summon come from the north, away from the summoned worker.
            string o = Run(Wand, House, Lines("aim MoonassHouse", "click left", "goto 0 16", "aim MoonassHouse", "click right", "click right", "click left shift", "look 1"));
            // House has one "click left", so the second echo is the summon.
            Assert.Matches(@"Moonass \w+ came out of the house \(1/6\)", Reply(o, "click left", 2));
            // E4: the summoned worker speaks.
            Assert.Matches(@"\nMoonass: (Me here, master|Me wake up|Me ready to work)\n", o);
            Assert.Matches(@"Moonass \w+ went back into the house \(0/6\)", Reply(o, "click right", 2));
            Assert.Contains("All Zenvidex of this house are at home (0/6). LMB summons one", Reply(o, "click right", 3));
            Assert.Contains("Moonass House dismantled, resources returned", Reply(o, "click left shift"));
            // The refund equals the whole Moonass House cost given in House: Wood 10, Resin 4,
            // Thistle 2.
            Assert.Contains("Player at 0 16: [MoonassWand x1, Wood x10, Resin x4, Thistle x2]", Reply(o, "look 1"));
        }

        [Fact]
        public void RefusalsForCostSpotCapacityAndResidentsAway() {
            string o = Run(Wand, Lines("set House Zenvidex per house 1", "give Wood 3", "click right", "press Build a Moonass House",
                "aim 0 14", "click left", "aim 0 5", "click left", "click right", "look 1"), House,
                Lines("aim MoonassHouse", "click left", "goto 0 16", "aim MoonassHouse", "click left", "click left shift"));
            // The first placement click aims at 0 14, more than 10 m from the player at 0 0; the
            // second, at 0 5, is in range but 3 Wood fall short.
            Assert.Contains("Too far (up to 10 m)", Reply(o, "click left"));
            Assert.Contains("Missing: Wood 3/10, Resin 0/4, Thistle 0/2", Reply(o, "click left", 2));
            // The second right click (the first opened the menu) cancels placing, and the Wood
            // stays with the player.
            Assert.Contains("House building cancelled", Reply(o, "click right", 2));
            Assert.Contains("Player at 0 0: [MoonassWand x1, Wood x3]", Reply(o, "look 1"));
            Assert.Contains("Moonass House built", Reply(o, "click left", 3));
            // Clicks 3 to 5 come from House and the later lines: built, summoned under the
            // per-house limit of 1 set at the start, then refused as full.
            Assert.Contains("came out of the house (1/1)", Reply(o, "click left", 4));
            Assert.Contains("All Zenvidex of this house are already outside (1/1). RMB on the house returns one", Reply(o, "click left", 5));
            Assert.Contains("First return the Zenvidex to the house: RMB on the house (1 left)", Reply(o, "click left shift"));
        }

        [Fact]
        public void HouseKeepsLostItemsAndShowsItsHoverText() {
            string o = Run(Wand, House, Lines("give Raspberry 1", "aim MoonassHouse", "click left", "aim Moonass", "use Raspberry",
                "goto 0 16", "aim MoonassHouse", "hover", "click right", "hover", "key Use", "key Use", "look 1"));
            // First hover: the worker is outside holding the Raspberry and the house has nothing
            // lost.
            Assert.Contains("Hover: Moonass House\nBuilt by: Player\nZenvidex outside: 1/6\nLost items: 0\n", Reply(o, "hover"));
            // The right click between the two hovers sends the worker home, and the Raspberry it
            // held becomes a lost item.
            Assert.Matches(@"Lost items: 1\n.*Take the lost items.*\n.*Summon a Moonass.*\n.*Send the nearest one back into the house.*\n.*Dismantle \(resources are returned\)",
                Reply(o, "hover", 2));
            Assert.Contains("You took the lost items", Reply(o, "key Use"));
            Assert.Contains("There are no lost items in the house", Reply(o, "key Use", 2));
            // The second key Use finds the house empty; the player ends with the one Raspberry
            // given at the start.
            Assert.Contains("Player at 0 16: [MoonassWand x1, Raspberry x1]", Reply(o, "look 1"));
        }

        [Fact]
        public void SelectedWorkersChainIsDrawnAsRings() {
            // With one worker and two zones the count is 1 + 2 × 2 = 5 rings, plus the one line.
            string o = Run(Wand, Worker, Lines("click left", "choose 1 Chests", "press Pick the center: radius 10 m", "aim 3 3", "click left",
                "choose 4 Chests", "press Pick the center: radius 10 m", "aim -3 3", "click left", "click right", "look 3"));
            // C7: the worker's ring, a ring and an outline for each zone, and the line from source to destination.
            Assert.Contains("Drawn on the ground: rings 5, lines 1", Reply(o, "look 3"));
        }

        [Fact]
        public void WheelSizingAZoneDoesNotZoomTheCamera() {
            string o = Run(Wand, Worker, Lines("click left", "choose 1 Chests", "press Pick the center: radius 10 m", "wheel 1", "wheel 1",
                "click right", "click right", "wheel 1"));
            // Both wheel steps taken while picking the centre leave the camera at 4 m; the second
            // one shows the radius grown from 10 to 11 m.
            Assert.Contains("Camera distance 4 m", Reply(o, "wheel 1"));
            Assert.Contains("Zone size: radius 11 m\nCamera distance 4 m", Reply(o, "wheel 1", 2));
            // After the two right clicks the same wheel step zooms the camera to 3 m.
            Assert.Contains("Camera distance 3 m", Reply(o, "wheel 1", 3));
        }
    }
}
