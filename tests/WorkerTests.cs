using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Zenvidex.Tests
{
    // Jobs E1–E7: a worker's held item, hand models, names, speech, removal, status and scale.
    public class WorkerTests
    {
        private static readonly string[] Wand = { "give Wood 5", "give Resin 2", "give Thistle 1", "craft MoonassWand", "equip MoonassWand" };

        [Fact]
        public void HeldItemIsTakenShownAndGivenBack() {
            string o = HostRun.Run("moonass_spawn", "wait 0.5", "give Thistle 2", "aim 0 2", "use Thistle", "look", "hover",
                "use Thistle", "key Use shift", "look");
            Assert.Contains("Moonass took Thistle", o);
            Assert.Contains("Player at 0 0: [Thistle x1]", o);
            // The hover text is the worker's status line (the hover join).
            Assert.Matches(@"Hover: \w+: waits for a task\nChain: none\nIn hand: Thistle", o);
            Assert.Contains("The Moonass already has an item. Shift+E: take it back.", o);
            Assert.Contains("You took Thistle", o);
            Assert.Contains("Player at 0 0: [Thistle x2]", o);
        }

        [Fact]
        public void HeldItemHangsUnderTheRightHandWithItsLight() {
            string o = HostRun.Run("moonass_spawn", "wait 0.5", "give Resin 1", "aim 0 2", "use Resin", "wait 0.3", "moonass_hands");
            Assert.Contains("RightHand/MoonassHeld_Resin/grip/attach", o);
            Assert.DoesNotContain("MoonassGlow", o);
            o = HostRun.Run("moonass_spawn", "wait 0.5", "give Thistle 1", "aim 0 2", "use Thistle", "wait 0.3", "moonass_hands");
            Assert.Contains("MoonassGlow", o);
        }

        [Fact]
        public void CargoHangsUnderTheLeftHandShrunkToMaxHeldSize() {
            string o = HostRun.Run(new[] { "place piece_chest_wood 4 4", "place piece_chest_wood -4 8", "store 4 4 Resin 20" }
                .Concat(ChainSetup.OpenWindow()).Concat(ChainSetup.SimpleTask(4, 4, -4, 8)).Concat(new[] { "wait 3", "moonass_hands" }).ToArray());
            Assert.Contains("LeftHand/MoonassHeld_Resin/grip/attach", o);
            Assert.Contains("[hands] Resin: model 0.37 m, shrunk to 0.12 m", o);
        }

        [Fact]
        public void EachWorkerGetsItsOwnName() {
            string o = HostRun.Run("moonass_spawn", "moonass_spawn", "moonass_spawn karlan", "wait 0.5", "look");
            string[] names = Regex.Matches(o, @"(?:Moonass|Karlan) got a name: (\w+)").Select(m => m.Groups[1].Value).ToArray();
            Assert.Equal(3, names.Length);
            Assert.Equal(3, names.Distinct().Count());
        }

        [Fact]
        public void SummonedWorkerSpeaksAndRecalledOneLeavesItsItemInTheHouse() {
            string o = HostRun.Run(Wand.Concat(new[] { "place MoonassHouse 0 6", "aim 0 6", "click left", "wait 0.5", "give Thistle 1",
                "aim Moonass", "use Thistle", "goto 0 12", "aim MoonassHouse", "click right", "hover" }).ToArray());
            Assert.Matches(@"\nMoonass: (Me here, master|Me wake up|Me ready to work)\n", o);
            Assert.Contains("went back into the house (0/6)", o);
            Assert.Contains("Lost items: 1", o);
        }
    }
}
