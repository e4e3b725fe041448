using Xunit;

namespace Zenvidex.Tests
{
    public class StartTests
    {
        [Fact]
        public void PluginLoadsRegistersPrefabsItemsAndCommands() {
            string o = HostRun.Run("help");
            // A1: every setting bound and written, the five commands registered, the patches applied.
            Assert.Contains("[General]", o);
            Assert.Contains("Language = Auto", o);
            Assert.Contains("Chain accepted = Me do it, master", o);
            Assert.Contains("Glowing items = Thistle", o);
            foreach (string c in new[] { "moonass_spawn", "moonass_remove", "moonass_hands", "moonass_grip", "moonass_glow" })
                Assert.Contains(c + " - ", o);
            Assert.DoesNotContain("was not applied", o);
            Assert.DoesNotContain("Exception", o);
            // A2, A4: the workers and the houses.
            Assert.Contains("Prefab Moonass created (based on Greyling)", o);
            Assert.Contains("Prefab Karlan created (based on Dverger)", o);
            Assert.Contains("Prefab MoonassHouse created (based on Spawner_GreydwarfNest)", o);
            Assert.Contains("Prefab KarlanHouse created (based on dverger_guardstone)", o);
            // A3: the wand item, its icon on the default background (brightened at the centre).
            Assert.Contains("Item MoonassWand (Moon Wand) created, model: StaffIceShards", o);
            Assert.Contains("Recipe MoonassWand: Wood 5, Resin 2, Thistle 1 at piece_workbench, icon 64x64, centre RGBA(0.557, 0.371, 1.052, 0.900)", o);
        }
    }
}
