using System;
using System.Linq;
using Xunit;
using ZenraNo.MoonSweepers;

namespace Tests.Plugin;

// The pure rules under the dust jobs: how gift units become strokes and spiral places (DustPlan), the restore
// verdict and its proof (DiscMath), and the map's progress arithmetic (ProgressMath).
public class DustMathTests
{
    [Fact]
    public void DustPlanPacksUnitsIntoStrokesAndSpiralsOutFromTheSpot()
    {
        // Units per stroke are the area ratio (12/4)^2 = 9; the last stroke carries the rest.
        Assert.Equal(new[] { 12f, 12f, 5.66f }, DustPlan.Strokes(20, 4f, 12f));
        Assert.Equal(new[] { 12f }, DustPlan.Strokes(9, 4f, 12f));
        // exp.adddust's defaults: 3 units of 1.3 m are one disc of 1.3 * sqrt(3) m; 20 m units are a disc each.
        Assert.Equal(new[] { 2.25f }, DustPlan.Strokes(3, 1.3f, 25f));
        Assert.Equal(new[] { 20f, 20f, 20f }, DustPlan.Strokes(3, 20f, 25f));
        // A unit wider than the widest stroke is cut to it, one stroke per unit.
        Assert.Equal(new[] { 12f, 12f }, DustPlan.Strokes(2, 30f, 12f));
        Assert.Empty(DustPlan.Strokes(0, 4f));
        Assert.Empty(DustPlan.Strokes(5, 0f));
        Assert.Empty(DustPlan.Strokes(5, float.NaN));

        DustPlan.Place(0, 3, 2f, out float x, out float y);
        Assert.Equal((0f, 0f), (x, y));
        DustPlan.Place(1, 0, 2f, out x, out y);
        Assert.Equal(2 * Math.Cos(0.5), x, 5);
        Assert.Equal(2 * Math.Sin(0.5), y, 5);
        // Ring k holds 6k distinct places, all k spacings from the spot.
        var ring = Enumerable.Range(0, 12).Select(i => { DustPlan.Place(2, i, 1.5f, out float a, out float b); return (a, b); }).ToList();
        Assert.All(ring, p => Assert.Equal(3.0, Math.Sqrt(p.a * p.a + p.b * p.b), 4));
        Assert.Equal(12, ring.Select(p => (Math.Round(p.a, 3), Math.Round(p.b, 3))).Distinct().Count());
    }

    [Fact]
    public void DiscMathRefusesWhenNothingWasRaisedAndConfirmsOnlyARealRise()
    {
        Assert.Equal(Math.PI * 100, DiscMath.DiscCells(1, 10), 9);
        Assert.Equal(Math.PI * 6.25, DiscMath.SquareMetres(DiscMath.DiscCells(2.5, 260), 260), 9);
        Assert.Equal(0, DiscMath.SquareMetres(50, 0));

        // Only raised decides; SectorFill counts this text as "already full".
        Assert.False(DiscMath.WriteVerdict(100, 0, 60, 40, 1, 2, out string text));
        Assert.StartsWith("REFUSED: nothing to restore — no cell changed (disc 100 cells in 1 open sector(s): already full 60, no page 40; 2 complete sector(s) skipped)", text);
        Assert.True(DiscMath.WriteVerdict(100, 7, 0, 0, 0, 0, out text));
        Assert.Equal("7 cell(s) changed", text);

        Assert.True(DiscMath.Confirm(1, 2.5, 10, 1, out text));
        Assert.Equal("OK dust added and confirmed by the game: game's remaining dust in 1 open sector(s): 1.00 -> 2.50 (+1.50)", text);
        // The rise must beat MinRise; no cells written, or a fall, fail as well.
        Assert.False(DiscMath.Confirm(0, DiscMath.MinRise, 10, 1, out text));
        Assert.StartsWith("FAIL 10 cells were written but the game's own number did not rise", text);
        Assert.True(DiscMath.Confirm(0, DiscMath.MinRise * 1.5, 10, 1, out _));
        Assert.False(DiscMath.Confirm(0, 5, 0, 1, out _));
        Assert.False(DiscMath.Confirm(5, 4, 10, 1, out _));
    }

    [Fact]
    public void ProgressMathGivesAPercentOnlyWhenItIsHonest()
    {
        Assert.Equal(75.0, ProgressMath.MoonPercent(3, 4));
        Assert.Equal(100.0 / 3, ProgressMath.MoonPercent(1, 3), 12);
        Assert.Equal(0.0, ProgressMath.MoonPercent(0, 22));
        Assert.Equal(ProgressMath.Unknown, ProgressMath.MoonPercent(1, 1));
        Assert.Equal(ProgressMath.Unknown, ProgressMath.MoonPercent(5, 4));
        Assert.Equal(ProgressMath.Unknown, ProgressMath.MoonPercent(-1, 4));

        Assert.True(ProgressMath.MapStatsReady("4.5%", 22));
        Assert.False(ProgressMath.MapStatsReady("", 22));
        Assert.False(ProgressMath.MapStatsReady(null!, 22));
        Assert.False(ProgressMath.MapStatsReady("0.0%", 0));

        Assert.Equal(34, ProgressMath.DerivedAvailable(40, 6));
        Assert.Equal(22, ProgressMath.DerivedAvailable(24, 2));
        Assert.Equal(-1, ProgressMath.DerivedAvailable(24, 0));
        Assert.Equal(-1, ProgressMath.DerivedAvailable(6, 6));
        Assert.Equal(-1, ProgressMath.DerivedAvailable(1, 0));

        Assert.True(ProgressMath.SavedAvailableValid(24, 2, 22, 24, 2));
        Assert.False(ProgressMath.SavedAvailableValid(24, 2, 22, 25, 2));
        Assert.False(ProgressMath.SavedAvailableValid(24, 2, 22, 24, 3));
        Assert.False(ProgressMath.SavedAvailableValid(24, 2, 1, 24, 2));
        Assert.False(ProgressMath.SavedAvailableValid(-1, -1, -1, 0, -1));
    }
}
