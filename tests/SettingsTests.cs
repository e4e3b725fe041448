/*
 * Changes settings mid-session with the host's `set` command and checks that the next action,
 * message or `look` shows the new value. Each test starts one host, types all its lines and then
 * searches the whole output, so an assertion can match any point of the run.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Zenvidex.Tests
{
    // Jobs H1–H3: settings changed while playing, as a settings screen changes them.
    public class SettingsTests
    {
        [Fact]
        public void LanguageSwitchesMessagesNamesAndSpeech() {
            string o = HostRun.Run(ChainSetup.Wand, "set General Language Russian", "moonass_remove", "place MoonassHouse 6 0", "aim 6 0", "click left",
                "set General Language English", "moonass_remove", "set General Language Auto", "moonass_hands");
            // Lines starting with '#' are dropped; the rest is the pool the Russian name must come
            // from.
            string[] russianNames = File.ReadAllLines(Path.Combine(HostRun.Root(), "src", "names.txt")).Where(l => !l.StartsWith("#")).ToArray();
            Assert.Contains("[Moonass] Рядом нет работников (радиус 10 м)", o);
            // In .NET regex \w also matches Cyrillic letters, so the group captures the whole
            // name.
            Match m = Regex.Match(o, @"Лунопопик получил имя: (\w+)");
            Assert.True(m.Success, o);
            Assert.Contains(m.Groups[1].Value, russianNames);
            // The default speech line follows the language; an English one would be "Me …".
            Assert.Matches(@"\nMoonass: [А-Яа-яЁё]", o);
            Assert.Contains("[Moonass] Workers removed: 1", o);
            Assert.Contains("[Moonass] No workers nearby (radius 10 m)", o);
        }

        [Fact]
        public void ScaleSettingsResizeWorkersAndHousesAtOnce() {
            string o = HostRun.Run("place MoonassHouse 6 0", "place KarlanHouse -6 0", "moonass_spawn", "moonass_spawn karlan", "wait 0.3",
                "set House House scale 1.5", "set KarlanHouse House scale 0.3", "set Visual Moonass scale 1.2", "set Visual Karlan scale 0.5", "look");
            Assert.Contains("MoonassHouse at 6 0 scale 1.5", o);
            // The \b keeps 0.3 from matching the start of a longer number.
            Assert.Matches(@"KarlanHouse at -6 0 scale 0\.3\b", o);
            Assert.Contains("Moonass at 0 2 scale 1.2: ", o);
            Assert.Contains("Karlan at 0 2 scale 0.5: ", o);
        }

        [Fact]
        public void LiveSettingsChangeTheNextActionAndAreClamped() {
            string o = HostRun.Run(ChainSetup.Wand, "give Wood 3", "set House Cost Wood:1", "set Chain Max cells 50",
                "aim 0 8", "click right", "press Build a Moonass House", "aim 0 5", "wait 0.2", "click left", "look");
            // Asked for 50, the setting is clamped to 20.
            Assert.Contains("[Chain] Max cells = 20", o);
            Assert.Contains("Moonass House: Wood ×1. LMB - place, RMB - cancel", o);
            Assert.Contains("Moonass House built", o);
            // Wood 3 minus the lowered cost of 1 leaves Wood x2.
            Assert.Contains("Player at 0 0: [MoonassWand x1, Wood x2]", o);
        }
    }
}
