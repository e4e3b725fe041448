using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Zenvidex.Tests
{
    // Jobs E1–E3, E6: a worker's held item, its cargo in the left hand, names and status (E2 held model and E4, E5, E7: CommandTests, WandTests, SettingsTests).
    public class WorkerTests
    {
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
        public void CargoHangsUnderTheLeftHandShrunkToMaxHeldSize() {
            string o = HostRun.Run("place piece_chest_wood 4 4", "place piece_chest_wood -4 8", "store 4 4 Resin 20",
                ChainSetup.OpenWindow(), ChainSetup.SimpleTask(4, 4, -4, 8), "wait 3", "moonass_hands");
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
    }
}
