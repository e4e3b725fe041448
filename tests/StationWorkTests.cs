using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Zenvidex.Tests
{
    // Jobs F5, F6, F8, F9 and F10 for stations: chains set with the wand, then the worker's work seen with `look`.
    public class StationWorkTests
    {
        // Zone lines: the centre picked with the aim at x z (ground or an object of the zone's kind), shrunk by wheel steps.
        private static string[] Zone(string label, string aim, params string[] wheel) =>
            new[] { "press Pick the center: " + label, "aim " + aim }.Concat(wheel).Append("click left").ToArray();

        [Fact]
        public void SmelterIsFedAndItsProductCarriedToAChest() {
            // Task 1 takes the smelter's output to chest B; task 2 feeds it from chest A. Copper lying 4 m off the output stays.
            string o = HostRun.Run("place piece_chest_wood -3 5", "store -3 5 CopperOre 1", "store -3 5 Coal 3", "place smelter 3 5",
                "place piece_chest_wood 4 1", "place Copper 3 10.5", ChainSetup.OpenWindow(),
                ChainSetup.PickSource(3, 5), ChainSetup.PickDestination(0, 4, 1), "press + Task (1/20)",
                ChainSetup.SimpleTask(-3, 5, 3, 5), "wait 40", "look 15");
            Assert.Contains("put CopperOre x1 into the station", o);
            Assert.Contains("put Coal x3 into the station", o);
            Assert.Contains("picked up Copper x1 from the ground", o);
            Assert.Contains("\npiece_chest_wood at 4 1: [Copper x1]", o);
            Assert.Contains("\npiece_chest_wood at -3 5: []", o);
            Assert.Contains("\nsmelter at 3 5: fuel 1, queued 0", o);
            Assert.Contains("\nCopper at 3 10.5: x1", o);
        }

        [Fact]
        public void StationTakesOreUntilFullAndWaitsForMinStationSpace() {
            // Both ores share the smelter's 10 slots; no coal, so nothing smelts.
            string o = HostRun.Run("place piece_chest_wood -3 5", "store -3 5 CopperOre 7", "store -3 5 TinOre 5", "place smelter 3 5",
                "set Chain Min station space 5", ChainSetup.OpenWindow(), ChainSetup.SimpleTask(-3, 5, 3, 5), "wait 8", "look 10",
                "set Chain Min station space 3", "wait 9", "look 10");
            string[] half = { HostRun.Before(o, "set Chain Min station space 3"), HostRun.After(o, "set Chain Min station space 3") };
            // 3 free slots are fewer than 5: the tin ore waits.
            Assert.Contains("put CopperOre x7 into the station", half[0]);
            Assert.Contains("\nsmelter at 3 5: fuel 0, queued 7", half[0]);
            Assert.Contains("\npiece_chest_wood at -3 5: [TinOre x5]", half[0]);
            Assert.Contains("the chest has no stackable item that the destination would accept now", half[0]);
            Assert.DoesNotContain("put TinOre", half[0]);
            // 3 are enough now: it fills the smelter and leaves the rest in the chest.
            Assert.Contains("put TinOre x3 into the station", half[1]);
            Assert.Contains("\nsmelter at 3 5: fuel 0, queued 10", half[1]);
            Assert.Contains("\npiece_chest_wood at -3 5: [TinOre x2]", half[1]);
        }

        [Fact]
        public void BushesArePickedAndTheirProduceCarried() {
            // Task 1: a bush zone (5 m round the bush at -3 7) for raspberries; task 2: the single bush at 5 6.
            string o = HostRun.Run("place RaspberryBush -3 7", "place RaspberryBush -6 6", "place RaspberryBush -12 8", "place RaspberryBush 5 6",
                "place Raspberry -1 11", "place Raspberry -3 14.5", "place piece_chest_wood 4 1", ChainSetup.OpenWindow(),
                "choose 1 Bushes", Zone("radius 10 m", "-3 7", "wheel -1 shift"), "choose 3 Raspberries",
                ChainSetup.PickDestination(0, 4, 1), "press + Task (1/20)", ChainSetup.SimpleTask(5, 6, 4, 1), "wait 30", "look 20");
            Assert.Contains("[window] task 1, source: Bush, zone radius 5 m", o);
            Assert.Contains("\npiece_chest_wood at 4 1: [Raspberry x4]", o);
            Assert.Contains("\nRaspberryBush at -3 7: picked", o);
            Assert.Contains("\nRaspberryBush at -6 6: picked", o);
            Assert.Contains("\nRaspberryBush at 5 6: picked", o);
            // Outside the zone: the bush is not picked, the raspberry stays.
            Assert.Contains("\nRaspberryBush at -12 8: ready", o);
            Assert.Contains("\nRaspberry at -3 14.5: x1", o);
            Assert.Single(Regex.Matches(o, @"\nRaspberry at "));
        }

        private static List<(float x, float z)> Saplings(string o) =>
            Regex.Matches(o, @"\nsapling_carrot at (\S+) (\S+)")
                .Select(m => (float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture), float.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture))).ToList();

        // A chest at x 1 with seeds as the source and a field of radius 2 as destination: centred on the ground at -4 8.
        private static object[] FieldChain(int x, int seeds) => new object[] {
            "place piece_chest_wood " + x + " 1", "store " + x + " 1 CarrotSeeds " + seeds, ChainSetup.OpenWindow(), ChainSetup.PickSource(x, 1),
            "choose 3 Planting field", Zone("radius 10 m", "-4 8", "wheel -1 shift", "wheel -1", "wheel -1", "wheel -1"),
        };

        [Fact]
        public void FieldIsSownOneSeedPerCultivatedSpotInsideItsShape() {
            // A circle of radius 2 at -4 8 and a 2x2 m square at -9 8, on ground cultivated well beyond both.
            string o = HostRun.Run("cultivate -6.5 8 5", FieldChain(4, 30), "press + Destination (1/6)", "choose 6 Planting field", "choose 7 Square",
                Zone("20x20 m", "-9 8", "wheel -1 shift", "wheel -1 shift", "wheel -1 shift", "wheel -1 shift"), "press Close",
                "wait 30", "look 20");
            Assert.Contains("[window] task 1, destination 2: Field, zone 2x2 m", o);
            Assert.Contains("planted CarrotSeeds x13 (0 left in hand)", o);
            Assert.Contains("planted CarrotSeeds x9 (0 left in hand)", o);
            Assert.Contains("\npiece_chest_wood at 4 1: [CarrotSeeds x8]", o);
            var s = Saplings(o);
            Assert.Equal(22, s.Count);
            Assert.Equal(22, s.Distinct().Count());
            Assert.Equal(13, s.Count(p => (p.x + 4) * (p.x + 4) + (p.z - 8) * (p.z - 8) <= 4.01f));
            Assert.Equal(9, s.Count(p => System.Math.Abs(p.x + 9) <= 1.01f && System.Math.Abs(p.z - 8) <= 1.01f));
        }

        [Fact]
        public void FieldUsesOnlyFreeCultivatedSpots() {
            // The circle has 13 spots; none is cultivated when the chain is set, then 5 are, and the player's own sapling
            // takes one. While the worker walks with 4 seeds, the player plants the other 4 himself.
            string o = HostRun.Run("place sapling_carrot -5 8", FieldChain(8, 30), "press Close", "wait 1", "cultivate -4 8 1.2", "wait 9",
                "place sapling_carrot -3 8", "place sapling_carrot -4 8", "place sapling_carrot -4 7", "place sapling_carrot -4 9",
                "wait 25", "look 20");
            Assert.Contains("Field: it needs cultivated ground inside the zone and seeds that have a sapling.", HostRun.Before(o, "cultivate"));
            Assert.Contains("took CarrotSeeds x4 from the chest", o);
            Assert.Contains("cannot plant CarrotSeeds x4: all 5 cultivated spots are taken (planted, or a building is in the way)", o);
            Assert.Contains("returned CarrotSeeds x4 to the source chest", o);
            Assert.Contains("\npiece_chest_wood at 8 1: [CarrotSeeds x30]", o);
            var s = Saplings(o);
            Assert.Equal(5, s.Count);
            Assert.All(s, p => Assert.True(System.Math.Abs(p.x + 4) + System.Math.Abs(p.z - 8) <= 1.01f, p.ToString()));
        }

        [Fact]
        public void TwoWorkersShareAZoneOfStations() {
            // Each worker carries ore from its own chest to the smelters within 5 m of the one at 3 5; the second one
            // (standing at 2 -2) plans while the first still carries its load to the nearer smelter.
            string[] Task(float x, float z) => ChainSetup.PickSource(x, z).Append("choose 3 Stations")
                .Concat(Zone("radius 10 m", "3 5", "wheel -1 shift")).Append("press Close").ToArray();
            string o = HostRun.Run("place piece_chest_wood -3 5", "store -3 5 CopperOre 10", "place piece_chest_wood 4.5 -2", "store 4.5 -2 CopperOre 10",
                "place smelter 3 5", "place smelter 6 5", "goto 2 -4", "moonass_spawn", "goto 0 0", ChainSetup.OpenWindow(), Task(-3, 5),
                "aim 2 -2", "click left", Task(4.5f, -2), "wait 15", "look 10");
            Assert.Equal(2, Regex.Matches(o, @"\] (\w+): pair 1: put CopperOre x10 into the station").Select(m => m.Groups[1].Value).Distinct().Count());
            Assert.Contains("\nsmelter at 3 5: fuel 0, queued 10", o);
            Assert.Contains("\nsmelter at 6 5: fuel 0, queued 10", o);
            Assert.Contains("\npiece_chest_wood at -3 5: []", o);
            Assert.Contains("\npiece_chest_wood at 4.5 -2: []", o);
        }
    }
}
