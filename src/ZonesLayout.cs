using System.Collections.Generic;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;

namespace DemigodModTweaks
{
    // Row lays its seed buttons out in 84 x 92 cells (42 being half a cell), so the page can grow taller
    // than the window and the draw tools and the Close button fall off the bottom. A transpiler finds
    // 84, 42 and 92 in the game's own IL and replaces each with a call to a method that returns the
    // configured value, so there is no copy of the layout in this mod.
    internal static class ZonesLayout
    {
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<float> CellWidth, CellHeight;

        internal static void Bind(ConfigFile cfg)
        {
            Enabled = cfg.Bind("22 - Zones Page Fit", "Enabled", true,
                "Packs the seed buttons on the Vikings for Hire 'Zones' page tighter so the drawing tools" +
                " and Close button stay on screen. Needs a restart.");
            // The ranges stop at the stock sizes, so buttons can only be packed tighter.
            CellWidth = cfg.Bind("22 - Zones Page Fit", "Button cell width", 68f,
                new ConfigDescription("Width of each seed button cell (Vikings for Hire: 84)." +
                                      " Smaller = more per row. Reopen the page to see a change.",
                                      new AcceptableValueRange<float>(50f, 84f)));
            CellHeight = cfg.Bind("22 - Zones Page Fit", "Button row height", 74f,
                new ConfigDescription("Height of each row of seed buttons (Vikings for Hire: 92)." +
                                      " Reopen the page to see a change.",
                                      new AcceptableValueRange<float>(56f, 92f)));
        }

        private static string state = "off";

        internal static string Status() { return state; }

        internal static void Patch(Harmony h)
        {
            var t = AccessTools.TypeByName("ValheimNpc.ZoneWindow") ?? AccessTools.TypeByName("ZoneWindow");
            var m = t != null ? AccessTools.Method(t, "Row") : null;
            if (m == null) { state = "off (Vikings for Hire not found or changed)"; return; }
            h.Patch(m, transpiler: new HarmonyMethod(AccessTools.Method(typeof(ZonesLayout), "Transpile")));
        }

        /// <summary>
        /// Read on every call into Row, not at patch time. With the feature off these return the
        /// stock 84 and 92.
        /// </summary>
        internal static float W() { return Enabled.Value ? CellWidth.Value : 84f; }
        /// <summary>
        /// Stands where Row had 42: a width of 68 gives 34.
        /// </summary>
        internal static float HalfW() { return W() / 2f; }
        internal static float H() { return Enabled.Value ? CellHeight.Value : 92f; }

        private static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> code)
        {
            int n = 0;
            foreach (var i in code)
            {
                // Every float constant of exactly 84, 42 or 92 in Row is replaced, whatever it is
                // used for.
                if (i.opcode == OpCodes.Ldc_R4 && i.operand is float v)
                {
                    string field = v == 84f ? "W" : v == 42f ? "HalfW" : v == 92f ? "H" : null;
                    if (field != null)
                    {
                        // The call pushes a float just as ldc.r4 did, so the stack is unchanged.
                        // Labels and exception blocks move onto it so branches into the old
                        // constant still land.
                        var c = new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(ZonesLayout), field))
                        {
                            labels = i.labels, blocks = i.blocks
                        };
                        n++;
                        yield return c;
                        continue;
                    }
                }
                yield return i;
            }
            // Row is expected to hold five such constants. Any other count is reported in the
            // status, but the rewritten code still runs.
            state = n == 5 ? "on (seed buttons packed tighter)" : "on? (changed " + n + " of 5 numbers; Vikings for Hire may have changed)";
        }
    }
}
