using System.Globalization;

namespace ZenraNo.MoonSweepers;

// Pure verdict math behind the dust-restore commands. Kept free of game and UnityEngine references.
internal static class DiscMath
{
    /// <summary>
    /// The remaining-dust number must rise by more than this. A rise of exactly 0.001 or less fails
    /// Confirm.
    /// </summary>
    internal const double MinRise = 0.001;

    private static string N(double v, string f = "0.#") => v.ToString(f, CultureInfo.InvariantCulture);

    // Pure cell count of a disc from its radius.
    internal static double DiscCells(double radiusMetres, double cellsPerMetre)
        => System.Math.PI * radiusMetres * radiusMetres * cellsPerMetre * cellsPerMetre;

    // The area in square metres that a number of cells covers.
    internal static double SquareMetres(double cells, double cellsPerMetre)
        => cellsPerMetre > 0 ? cells / (cellsPerMetre * cellsPerMetre) : 0;

    // dust.restore_disc's WRITE verdict. Refuses when NOTHING was raised — including the case where
    // the disc already held its full blanket.
    internal static bool WriteVerdict(int discCells, int raised, int alreadyFull, int absent, int openSectors, int completeSkipped, out string text)
    {
        // Only raised decides the verdict. The other counts only feed the message.
        if (raised <= 0)
        {
            text = "REFUSED: nothing to restore — no cell changed (disc " + discCells + " cells in " + openSectors
                 + " open sector(s): already full " + alreadyFull + ", no page " + absent + "; " + completeSkipped
                 + " complete sector(s) skipped). Look at ground that has been cleaned in a sector that is not finished";
            return false;
        }
        text = raised + " cell(s) changed";
        return true;
    }

    // Proof is a rise of the game's own remaining-dust number in the open sectors, read before
    // and after the write.
    internal static bool Confirm(double before, double after, int cellsWritten, int openSectors, out string text)
    {
        // A negative delta is possible and fails like no rise.
        var delta = after - before;
        var stats = "game's remaining dust in " + openSectors + " open sector(s): " + N(before, "F2") + " -> " + N(after, "F2") + " (+" + N(delta, "F2") + ")";
        // Both conditions must hold: cells were written, and the rise beat MinRise.
        if (cellsWritten > 0 && delta > MinRise)
        { text = "OK dust added and confirmed by the game: " + stats; return true; }
        text = "FAIL " + cellsWritten + " cells were written but the game's own number did not rise (" + stats
             + "): the dust is not counted";
        return false;
    }
}
