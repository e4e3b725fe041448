using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Zenvidex.Tests
{
    // Jobs F1–F4, F7, F10–F17: workers carry items along the chains a player sets in the chain window.
    public class ChestWorkTests
    {
        private static string[] Chests(params string[] at) => at.Select(p => "place piece_chest_wood " + p).ToArray();

        // A condition set in the condition window opened by the first button with that label.
        private static string[] Cond(string button, string cond, string item, params string[] steps) =>
            HostRun.Lines("press " + button, "choose 1 " + cond, "choose 2 " + item, steps, "press Done");

        // A house at 0 6.7 with the wand; LMB on it summons a worker (its home), LMB on the worker opens its window.
        private static readonly string[] Summoned = HostRun.Lines(ChainSetup.Wand, "place MoonassHouse 0 6.7", "aim 0 6.7", "click left", "aim Moonass", "click left");

        // Where the worker stands, as the last `look` saw it.
        private static (float x, float z) At(string o) {
            Match m = Regex.Matches(o, @"\nMoonass at (\S+) (\S+) ").Last();
            return (float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture), float.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture));
        }

        [Fact]
        public void ChestToChestTakesTheFilteredItemsAndWaitsWhileTheChestIsOpen() {
            string o = HostRun.Run(Chests("3 0", "-3 0"), "store 3 0 Wood 30", "store 3 0 Resin 5", ChainSetup.OpenWindow(),
                ChainSetup.PickSource(3, 0), "press All items", "press [ ] Wood", "press Done", ChainSetup.PickDestination(0, -3, 0),
                "press Close", "aim 3 0", "key Use", "wait 3", "aim 1.4 1.1", "hover", "key Inventory", "wait 1", "look 6", "wait 3", "look 6");
            // F4: it walks to the chest, waits while the player has it open, F17: and says so.
            Assert.Matches(@"Hover: \w+: waits: the chest is open\nChain: tasks: 1, pairs: 1", o);
            Assert.Matches(@"Moonass at .*: \w+: carries Wood x30 \| Chain: tasks: 1, pairs: 1", o);
            // F7: only the filtered item went over.
            Assert.Contains("piece_chest_wood at 3 0: [Resin x5]", o);
            Assert.Contains("piece_chest_wood at -3 0: [Wood x30]", o);
            Assert.Matches(@"Moonass at .*: \w+: waits for work \(checks every 5 s\)", o);
        }

        [Fact]
        public void EachRouteWithADestinationIsOnePair() {
            // F1: Wood -> B; everything else -> C; Thistle -> D is dropped: the source's filter (Wood, Resin) forbids it.
            string o = HostRun.Run(Chests("4 0", "-4 0", "-4 4", "-4 8"), ChainSetup.OpenWindow(), ChainSetup.PickSource(4, 0),
                "press All items", "press [ ] Wood", "press [ ] Resin", "press Done",
                ChainSetup.PickDestination(0, -4, 0), "choose 2 Wood", ChainSetup.PickDestination(1, -4, 4), ChainSetup.PickDestination(2, -4, 8),
                "choose 6 Thistle", "press Close", "store 4 0 Wood 20", "store 4 0 Resin 5", "store 4 0 Thistle 3", "wait 15", "look");
            Assert.Contains("Chain: tasks: 1, pairs: 2", o);
            Assert.Contains("piece_chest_wood at 4 0: [Thistle x3]", o);
            Assert.Contains("piece_chest_wood at -4 0: [Wood x20]", o);
            Assert.Contains("piece_chest_wood at -4 4: [Resin x5]", o);
            Assert.Contains("piece_chest_wood at -4 8: []", o);
        }

        [Fact]
        public void SourceAndDestinationConditionsDecideWhatAndHowMuch() {
            string o = HostRun.Run(Chests("4 0", "-4 0", "4 4", "-4 4", "4 8", "-4 8"), ChainSetup.OpenWindow(),
                // Task 1: the excess above 10 (More) into a chest that takes Wood while it has less than 15 (Less).
                ChainSetup.PickSource(4, 0), ChainSetup.PickDestination(0, -4, 0),
                Cond("no condition", "While more", "Wood"), Cond("no condition", "While less", "Wood", "press +1", "press +1", "press +1", "press +1", "press +1"),
                // Task 2: all while fewer than 10 (Less) into a chest that has some already (Has).
                "press + Task (1/20)", ChainSetup.PickSource(4, 4), ChainSetup.PickDestination(0, -4, 4),
                Cond("no condition", "While less", "Wood"), Cond("no condition", "While has", "Wood"),
                // Task 3: Resin while there is some (Has) into a chest that must hold more than 2 Resin (More).
                "press + Task (2/20)", ChainSetup.PickSource(4, 8), ChainSetup.PickDestination(0, -4, 8),
                Cond("no condition", "While has", "Resin"), Cond("no condition", "While more", "Resin", "press -10", "press +1", "press +1"),
                "press Close", "store 4 0 Wood 30", "store -4 0 Wood 5", "store 4 4 Wood 8", "store -4 4 Wood 1",
                "store 4 8 Resin 5", "store 4 8 Wood 5", "store -4 8 Resin 1", "wait 20", "look", "store -4 8 Resin 2", "wait 10", "look");
            // A partial load: 20 above the 10 could go, 10 fit under the 15.
            Assert.Contains("pair 1: took Wood x10 from the chest", o);
            Assert.Contains("piece_chest_wood at 4 0: [Wood x20]", o);
            Assert.Contains("piece_chest_wood at -4 0: [Wood x15]", o);
            Assert.Contains("piece_chest_wood at 4 4: []", o);
            Assert.Contains("piece_chest_wood at -4 4: [Wood x9]", o);
            // F3: the pairs are tried in turn; with none ready it tells why, pair by pair.
            Assert.Contains("no work. Pair 1: the destination is not ready to accept Wood (condition Less Wood, no room or not found). "
                + "Pair 2: the source chest has no Wood. Pair 3: the destination is not ready to accept Resin (condition More Resin", o);
            // Task 3 waits for the destination's More, then takes only the Resin.
            Assert.Contains("piece_chest_wood at -4 8: [Resin x1]", o);
            Assert.Contains("piece_chest_wood at 4 8: [Wood x5]", o);
            Assert.Contains("piece_chest_wood at -4 8: [Resin x8]", o);
        }

        [Fact]
        public void ZonesOfChestsAreSharedByTwoWorkers() {
            // A 6x6 square of chests around 6 0 (9.5 1.5 is past its side) to a 3 m circle around -6 0 (-6 -4 is outside),
            // each chest of it taking Wood while it has less than 20.
            string[] chain = HostRun.Lines("choose 1 Chests", "choose 2 Square", "press Pick the center: 20x20 m", "aim 6 0",
                "wheel -1 shift", "wheel -1 shift", "wheel -1", "wheel -1", "wheel -1", "wheel -1", "click left",
                "choose 4 Chests", "press Pick the center: radius 10 m", "aim -6 0", "wheel -1 shift", "wheel -1", "wheel -1", "click left",
                Cond("no condition #2", "While less", "Wood", "press +10"), "press Close");
            string o = HostRun.Run(Chests("6 0", "8 2", "9.5 1.5", "-6 0", "-6 2.5", "-6 -4"), "goto 3 -3", "moonass_spawn", "goto 0 0",
                ChainSetup.OpenWindow(), chain, ChainSetup.Reopen(3, -1), chain,
                "store 6 0 Wood 25", "store 8 2 Wood 25", "store 9.5 1.5 Wood 25", "wait 25", "look");
            Assert.Equal(2, Regex.Matches(o, @"\[chain\] \w+: pair 1: took Wood").Select(m => m.Value).Distinct().Count());
            Assert.Contains("piece_chest_wood at -6 0: [Wood x20]", o);
            Assert.Contains("piece_chest_wood at -6 2.5: [Wood x20]", o);
            Assert.Contains("piece_chest_wood at -6 -4: []", o);
            Assert.Contains("piece_chest_wood at 9.5 1.5: [Wood x25]", o);
            // Each counts what the other already carries there: no load goes back.
            Assert.DoesNotContain("returns", o);
            Assert.DoesNotContain("waits for room", o);
        }

        [Fact]
        public void WhileCheckHoldsThePairUntilItIsMet() {
            string o = HostRun.Run(Chests("4 0", "-4 0", "-4 5"), "store 4 0 Wood 30", ChainSetup.OpenWindow(),
                ChainSetup.PickSource(4, 0), ChainSetup.PickDestination(0, -4, 0),
                "press Pick a chest or station to check", "aim -4 5", "click left", "choose 1 While has", "choose 2 Coal", "press Done",
                "press Close", "wait 8", "look", "store -4 5 Coal 1", "wait 8", "look");
            Assert.Contains("Pair 1: the \"while\" check is not met", o);
            Assert.Contains("piece_chest_wood at 4 0: [Wood x30]", HostRun.Before(o, "store -4 5 Coal 1"));
            Assert.Contains("piece_chest_wood at -4 0: [Wood x30]", HostRun.After(o, "store -4 5 Coal 1"));
        }

        // A load taken from 4 0 for -4 0; while the player has -4 0 open, it fills it (and the source, if asked).
        private static string Stranded(string[] start, bool fillSource) =>
            HostRun.Run(Chests("4 0", "-4 0"), "store 4 0 Wood 30", start, ChainSetup.SimpleTask(4, 0, -4, 0),
                "aim -4 0", "key Use", "wait 4", "store -4 0 Coal 1000", fillSource ? new[] { "store 4 0 Coal 1000" } : new string[0], "key Inventory",
                "wait 25", "look", "aim 0 6.7", "key Use", "look 1");

        [Fact]
        public void CargoWithNowhereToGoGoesBackToItsSourceThenToTheHouseThenOnTheGround() {
            string o = Stranded(ChainSetup.OpenWindow(), false);
            Assert.Contains("the destination does not accept the cargo, returns Wood x30 to the source chest", o);
            Assert.Contains("piece_chest_wood at 4 0: [Wood x30]", o);
            Assert.Contains("Pair 1: skipped for 30 s", o);
            // The source is full: the house keeps it among its lost items, and E on the house gives it to the player.
            o = Stranded(Summoned, true);
            Assert.Contains("carries Wood x30 to the house (lost-and-found store)", o);
            Assert.Contains("took Wood x30 to the house", o);
            Assert.Contains("You took the lost items", o);
            Assert.Contains("Player at 0 0: [MoonassWand x1, Wood x30]", o);
            // No house either: it is put on the ground.
            o = Stranded(ChainSetup.OpenWindow(), true);
            Assert.Contains("it has no house, put Wood x30 on the ground", o);
            Assert.Matches(@"\nWood at \S+ \S+: x30\n", o);
            Assert.DoesNotContain("to the source chest", o);
        }

        [Fact]
        public void RemovedChestErasesOnlyTheTasksThatUsedIt() {
            string o = HostRun.Run(Chests("4 0", "-4 0", "4 4", "-4 4"), "store 4 0 Wood 10", "store 4 4 Resin 5", ChainSetup.OpenWindow(),
                ChainSetup.PickSource(4, 0), ChainSetup.PickDestination(0, -4, 0), "press + Task (1/20)", ChainSetup.SimpleTask(4, 4, -4, 4),
                "wait 10", "remove -4 4", "wait 16", "look", "store 4 0 Wood 5", "wait 8", "look");
            Assert.Contains("chain broken: the destination Chest (cell 4,", o);
            Assert.Matches(@"erased 1 task\(s\), \d destination\(s\); tasks left: 1", o);
            Assert.Contains("Chain: tasks: 1, pairs: 1", HostRun.After(o, "remove"));
            // The other task still works.
            Assert.Contains("piece_chest_wood at -4 0: [Wood x15]", o);
        }

        [Fact]
        public void IdleWorkerWalksHome() {
            string o = HostRun.Run(Chests("4 0", "-4 0"), "store 4 0 Wood 10", Summoned, ChainSetup.SimpleTask(4, 0, -4, 0), "wait 20", "look");
            Assert.Contains("pair 1: put Wood x10 into the chest", o);
            (float x, float z) = At(o);
            Assert.True(x * x + (z - 6.7f) * (z - 6.7f) <= 3.6f * 3.6f, o);
        }

        [Fact]
        public void FollowingWorkerKeepsNearRunsWhenFarAndIsMovedWhenVeryFar() {
            string o = HostRun.Run(ChainSetup.OpenWindow(), "press Close", "wait 0.2", "click middle", "goto 15 2", "wait 1", "look 40",
                "wait 5", "look 40", "goto 60 2", "wait 0.2", "look 5");
            // It runs (5 m in a second) while far, stops within 3 m, and is put behind the player when over 30 m away.
            Assert.True(At(HostRun.Before(o, "wait 5")).x >= 4.5f, o);
            Assert.InRange(At(HostRun.Before(o, "goto 60")).x, 12f, 12.6f);
            Assert.Contains("fell behind, moved to Player", o);
            Assert.Contains("Moonass at 60 0.5 scale 0.8: ", o);
        }

        [Fact]
        public void StuckWorkerStepsAsideAroundTheObstacle() {
            // A workbench built between the worker and the source chest after the chain is set.
            string o = HostRun.Run(Chests("0 11", "-3 0"), ChainSetup.OpenWindow(), "goto 3 0", ChainSetup.PickSource(0, 11),
                "store 0 11 Wood 30", ChainSetup.PickDestination(0, -3, 0), "press Close", "place piece_workbench 0 6", "wait 20", "look 12");
            Assert.Matches(@"stuck \(1\), going around", o);
            Assert.Contains("piece_chest_wood at -3 0: [Wood x30]", o);
        }
    }
}
