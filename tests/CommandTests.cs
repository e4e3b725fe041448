/*
 * Types console commands through the host and checks the console replies, the scene printed by
 * look and moonass_hands, and the settings text that RunWithSettings hands back in cfg. Spawning,
 * removal, hand bones, grips and glow are each tried with input that is accepted and input that is
 * refused.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Zenvidex.Tests
{
    // Jobs B1–B5: the console commands, typed into the game console through the host.
    public class CommandTests
    {
        /// <summary>
        /// Names a plain spawn may take: the English name list read from src under the project
        /// root, with lines starting with # skipped.
        /// </summary>
        private static readonly string[] EnglishNames = File.ReadAllLines(Path.Combine(HostRun.Root(), "src", "names_en.txt")).Where(l => !l.StartsWith("#")).ToArray();

        [Fact]
        public void SpawnMakesNamedWorkersInFrontOfThePlayer() {
            string o = HostRun.Run("moonass_spawn", "moonass_spawn karlan", "wait 0.5", "look");
            Assert.Contains("[Moonass] Prefab in ZNetScene: True", o);
            Assert.Equal(2, Regex.Matches(o, @"\[Moonass\] Instance created").Count);
            // A plain spawn stands at 0 2, scale 0.8. Its name is captured so it can be checked
            // against the file.
            Match m = Regex.Match(o, @"\nMoonass at 0 2 scale 0.8: (\w+): ");
            Assert.True(m.Success, o);
            Assert.Contains(m.Groups[1].Value, EnglishNames);
            // The named spawn shows the given name capitalised, at scale 0.6.
            Assert.Matches(@"\nKarlan at 0 2 scale 0.6: \w+: ", o);
        }

        [Fact]
        public void RemoveDropsWhatTheWorkerHeld() {
            // The two later workers are spawned from 30 0 and removed from 0 0. The plain remove
            // finds none within 10 m, and "all" takes both.
            string o = HostRun.Run("moonass_spawn", "wait 0.5", "give Thistle 1", "aim 0 2", "use Thistle", "moonass_remove", "look",
                "goto 30 0", "moonass_spawn", "moonass_spawn", "wait 0.2", "goto 0 0", "moonass_remove", "moonass_remove all");
            Assert.Contains("[Moonass] Workers removed: 1", o);
            // The Thistle the worker held dropped where it stood.
            Assert.Contains("\nThistle at 0 2: x1", o);
            // The nearest reaches 10 m and finds none; "all" reaches 50 m.
            Assert.Contains("[Moonass] No workers nearby (radius 10 m)", o);
            Assert.Contains("[Moonass] Workers removed: 2", o);
        }

        [Fact]
        public void HandsPrintsBonesAndAttachPoints() {
            string o = HostRun.Run("moonass_hands", "moonass_spawn", "wait 0.5", "moonass_hands");
            // The first moonass_hands runs before any worker exists.
            Assert.Contains("[Moonass] No workers nearby (radius 10 m)", o);
            Assert.Contains("m_rightHand: Moonass/Visual/Armature/Hips/Spine/RightArm/RightHand", o);
            Assert.Contains("[Moonass]   Thistle: attach yes", o);
            Assert.Contains("[Moonass] The object tree was written to LogOutput.log", o);
        }

        [Fact]
        public void GripShowsSetsAndResetsAndRebuildsTheHeldModel() {
            // The grip steps go in order: show the common grip, set it with four numbers, set
            // Thistle's own grip with four numbers, and then set and reset one for Resin.
            string o = HostRun.RunWithSettings(out string cfg, "moonass_spawn", "wait 0.5", "give Thistle 1", "aim 0 2", "use Thistle", "wait 0.3",
                "moonass_grip", "moonass_grip 0.5 0 0.2 0", "moonass_grip Thistle 2 0 0.1 0", "wait 0.3", "moonass_hands", "moonass_grip Resin 0.7", "moonass_grip Resin reset");
            Assert.Contains("[Moonass] Common grip: scale 1, offset 0 0.1 0, rotation -10 100 50", o);
            // The four numbers are scale then offset; the rotation is kept.
            Assert.Contains("[Moonass] Common grip: scale 0.5, offset 0 0.2 0, rotation -10 100 50", o);
            // Thistle's own grip keeps its rotation and its glow.
            Assert.Contains("[Moonass] Grip of Thistle: scale 2, offset 0 0.1 0, rotation 0 0 -100, glows", o);
            // E2: the held model hangs under the right hand, rebuilt with the new grip.
            Assert.Contains("RightHand/MoonassHeld_Thistle/grip/attach, scale (1.60, 1.60, 1.60)", o);
            Assert.Contains("[Moonass] Resin: own grip removed, the common one is used now", o);
            // Each accepted grip is also written to the settings file.
            Assert.Contains("Held item scale = 0.5", cfg);
            Assert.Contains("Grip offset = 0 0.2 0", cfg);
            Assert.Contains("Item grips = Thistle=2 0 0.1 0 0 0 -100", cfg);
        }

        [Fact]
        public void GripRefusesWhatItCannotRead() {
            string o = HostRun.RunWithSettings(out string cfg, "moonass_grip Nope 1", "moonass_grip Thistle abc", "moonass_grip 0.5 1 2");
            Assert.Contains("Item Nope not found. The prefab name must be exact", o);
            Assert.Contains("[Moonass] Not a number: abc", o);
            // A wrong count still applies the scale.
            Assert.Contains("[Moonass] 1, 4 or 7 numbers are needed. Extra numbers were skipped.", o);
            Assert.Contains("Held item scale = 0.5", cfg);
            // The refused "abc" leaves Thistle's grip entry as it is in the file.
            Assert.Contains("Item grips = Thistle=0.4 0 0.1 0 0 0 -100", cfg);
        }

        [Fact]
        public void GlowListsSetsAndRemovesLights() {
            string o = HostRun.RunWithSettings(out string cfg, "moonass_spawn", "wait 0.5", "give Thistle 1", "aim 0 2", "use Thistle", "wait 0.3",
                "moonass_hands", "moonass_glow", "moonass_glow Resin on", "moonass_glow Resin 1 0.5 0.2 4 2", "moonass_glow Thistle off", "wait 0.3", "moonass_hands");
            Assert.Contains("[Moonass] Common light: color 0.45 0.75 1, range 6 m, intensity 1.5", o);
            // Thistle glows with the common light before any glow command.
            Assert.Contains("[Moonass] Thistle: glows, color 0.45 0.75 1, range 6 m, intensity 1.5 (common light)", o);
            // The five numbers are the colour, then the range in metres, then the intensity.
            Assert.Contains("[Moonass] Resin: glows, color 1 0.5 0.2, range 4 m, intensity 2", o);
            Assert.Contains("[Moonass] Thistle: does not glow", o);
            // Only Resin's custom light is written, since Thistle was turned off.
            Assert.Contains("Glowing items = Resin=1 0.5 0.2 4 2", cfg);
            // The light left the held model once Thistle stopped glowing.
            Assert.Contains("MoonassGlow", HostRun.Before(o, "moonass_glow"));
            // The last hands dump is taken after Thistle stopped glowing.
            Assert.DoesNotContain("MoonassGlow", HostRun.Replies(o, "moonass_hands").Last());
        }

        [Fact]
        public void GlowRefusesWhatItCannotRead() {
            string o = HostRun.Run("moonass_glow Nope on", "moonass_glow Resin 1 x", "moonass_glow Resin 1 0.5");
            Assert.Contains("Item Nope not found. The prefab name must be exact, with a capital letter: Thistle, Resin.", o);
            Assert.Contains("[Moonass] Not a number: x. Example:", o);
            // Two numbers after the item are too few for a colour.
            Assert.Contains("[Moonass] At least 3 color numbers are needed", o);
        }
    }
}
