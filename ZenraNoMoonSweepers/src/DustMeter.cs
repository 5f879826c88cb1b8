/*
 * Reads the scene's first MoonWorld and sums its per-region dust into one line of diagnostic text.
 * Regions whose initial dust is negative are counted as unknown and left out of every sum. Any
 * failure, including an exception, returns false with the reason in text.
 */
using System;
using System.Globalization;
using MoonCleaners;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ZenraNo.MoonSweepers;

// Reads the local MoonWorld's per-region dust bookkeeping.  Regions that have
// not been evaluated yet report initial -1; they are counted as unknown, not
// as clean.
internal static class DustMeter
{
    internal static bool TryRead(out string text)
    {
        try
        {
            var world = Object.FindFirstObjectByType<MoonWorld>();
            if (world == null) { text = "no MoonWorld"; return false; }
            var rg = world.Regions;
            if (rg == null) { text = "world.Regions is null"; return false; }
            int n = rg.Count;
            double sumInit = 0, sumRem = 0, cleaned, moonPct;
            int evaluated = 0, nonzero = 0, unknown = 0, complete = 0;
            for (int i = 0; i < n; i++)
            {
                double ini = world.RegionInitialDust(i);
                // A negative initial value means the region is not evaluated yet, so it is not
                // counted as clean.
                if (ini < 0) { unknown++; continue; }
                evaluated++;
                if (ini > 0) nonzero++;
                sumInit += ini;
                sumRem += world.RegionRemainingDust(i);
                if (world.IsRegionComplete(i)) complete++;
            }
            cleaned = sumInit - sumRem;
            double meanInit = nonzero > 0 ? sumInit / nonzero : double.NaN;
            // Scales cleaned dust against all n regions as if each held the mean. For example,
            // n=10, meanInit=5 and cleaned=2 give 2/50*100 = 4. The result is NaN when no region
            // has dust.
            moonPct = nonzero > 0 ? cleaned / (n * meanInit) * 100d : double.NaN;
            text = "dust regions=" + n + " evaluated=" + evaluated
                + " unknown=" + unknown
                + " complete=" + complete
                + " sumInit=" + F(sumInit, "F3")
                + " sumRem=" + F(sumRem, "F3")
                + " cleaned=" + F(cleaned, "F3")
                + " meanInit=" + F(meanInit, "F3")
                + " moonPct=" + F(moonPct, "F8")
                + " note=initial<0 means region not evaluated yet;"
                + " remaining is the game's cached value";
            return true;
        }
        catch (Exception ex)
        {
            text = ex.GetType().Name + ": " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// NaN and infinity print as NA. Other values use the invariant culture, so the decimal mark is
    /// always a dot.
    /// </summary>
    private static string F(double v, string f)
        => double.IsNaN(v) || double.IsInfinity(v)
            ? "NA" : v.ToString(f, CultureInfo.InvariantCulture);
}
