using System.Globalization;
using System.Linq;

namespace Zenvidex.Tests
{
    // Host lines that open a worker's chain window and set a task through it, as a player does; for HostRun.Run.
    public static class ChainSetup
    {
        private static string P(float x, float z) => string.Format(CultureInfo.InvariantCulture, "{0} {1}", x, z);

        // Craft and equip the wand.
        public static readonly string[] Wand = { "give Wood 5", "give Resin 2", "give Thistle 1", "craft MoonassWand", "equip MoonassWand" };

        // With the wand, spawn a worker (it stands at about 0 2) and open its chain window with LMB on it.
        public static string[] OpenWindow() => Wand.Concat(new[] { "moonass_spawn", "wait 1", "aim 0 2", "click left" }).ToArray();

        // Open again the chain window of the nearest Moonass (after the window was closed).
        public static string[] Reopen() => new[] { "wait 0.2", "aim Moonass", "click left" };

        // Open again the chain window of the worker standing at x z.
        public static string[] Reopen(float x, float z) => new[] { "wait 0.2", "aim " + P(x, z), "click left" };

        // Pick the chest, station or bush standing at x z as the selected task's source; the window reopens.
        public static string[] PickSource(float x, float z) => new[] { "press Pick an object", "aim " + P(x, z), "click left" };

        // Pick the chest or station at x z as destination `route` (0 = the first row); call after PickSource and in route order.
        public static string[] PickDestination(int route, float x, float z) =>
            (route > 0 ? new[] { "press + Destination (" + route + "/6)" } : new string[0])
                .Concat(new[] { "press Pick an object", "aim " + P(x, z), "click left" }).ToArray();

        // A simple task on an open window: source object at sx sz -> destination object at dx dz, then the window closed.
        public static string[] SimpleTask(float sx, float sz, float dx, float dz) =>
            PickSource(sx, sz).Concat(PickDestination(0, dx, dz)).Append("press Close").ToArray();
    }
}
