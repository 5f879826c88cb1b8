/*
 * Drives the dust and sector jobs through the shared host fixture against a test round. It
 * compares the plugin's answers and prog frames with the World's own figures, which come through
 * the static Round import. All tests share one round, so EnsureMenu, EnsureRound and
 * OpenSectorHere reset what earlier tests changed before a test depends on it. Here and Remaining
 * recompute the expected values straight from the world. Field reads name=value figures out of the
 * answer text. Progs parses the prog frames that arrived after a recorded count, so each test sees
 * only its own frames.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using MoonCleaners;
using UnityEngine;
using Xunit;
using ZenraNo.MoonSweepers;
using static Tests.Plugin.Round;

namespace Tests.Plugin;

// Issue jobs: dust and sector jobs on the stand-in round (clean, add, measure, sectors, progress).
[Collection("host")]
public class DustTests
{
    private readonly HostFixture _host;
    public DustTests(HostFixture host) { _host = host; _host.EnsureRound(); }

    /// <summary>
    /// Finds the region under the camera from the camera's normalized direction relative to the
    /// world's position.
    /// </summary>
    private static int Here => World.Regions.Find((Camera.main.transform.position - World.transform.position).normalized);
    /// <summary>
    /// Sums regions 0 to 23, the same 24 regions that diag.dust reports as evaluated.
    /// </summary>
    private static double Remaining() => Enumerable.Range(0, 24).Sum(r => (double)World.RegionRemainingDust(r));

    /// <summary>
    /// Reads a signed decimal after "name=". Invariant culture makes '.' parse the same in any
    /// locale. A missing field yields an empty string, and Parse then throws.
    /// </summary>
    private static double Field(string text, string name)
        => double.Parse(Regex.Match(text, name + @"=(-?[\d.]+)").Groups[1].Value, CultureInfo.InvariantCulture);

    /// <summary>A new round when the sector under the player is already complete.</summary>
    private void OpenSectorHere()
    {
        // A completed sector refuses cleaning and filling, so a fresh round is started to get an
        // open one.
        if (!World.IsRegionComplete(Here)) return;
        _host.EnsureMenu();
        _host.EnsureRound();
    }

    /// <summary>
    /// The skip count is a frame count recorded earlier. Clone keeps each element valid after its
    /// document.
    /// </summary>
    private List<JsonElement> Progs(int skip = 0)
        => _host.Companion.LinesOfType("prog").Skip(skip).Select(l => JsonDocument.Parse(l).RootElement.Clone()).ToList();

    [Fact]
    public void DiagDustSumsTheGamesDustAndShowsACleanedPatch()
    {
        var before = _host.Send("diag.dust");
        Assert.True(before.Ok(), before.Text());
        Assert.Contains("dust regions=24 evaluated=24 unknown=0", before.Text());
        // The sum in the answer must match the world's own sum to one decimal place.
        Assert.Equal(Remaining(), Field(before.Text(), "sumRem"), 1);

        var patch = _host.Send("dust.clean_patch", ("width", 2));
        Assert.True(patch.Ok(), patch.Text());
        Assert.True(patch.GetProperty("changed").GetInt32() > 0, patch.Text());

        var after = _host.Send("diag.dust");
        Assert.Equal(Remaining(), Field(after.Text(), "sumRem"), 1);
        // Cleaning must raise both the cleaned figure and the moon percent in the second report.
        Assert.True(Field(after.Text(), "cleaned") > Field(before.Text(), "cleaned"), after.Text());
        Assert.True(Field(after.Text(), "moonPct") > Field(before.Text(), "moonPct"), after.Text());
    }

    [Fact]
    public void CleanPatchProbeCountsTheCellsTheStrokeReports()
    {
        // Starts from a fresh round before probing.
        _host.EnsureMenu();
        _host.EnsureRound();
        var r = _host.Send("dust.clean_patch", ("probe", true), ("width", 1.5));
        Assert.True(r.Ok(), r.Text());
        // The probe line must end with cover=OK. Both its unique count and its reported count must
        // equal the changed cells.
        var fp = Regex.Match(r.Text(), @"\| fp2 unique=(\d+) .* reported=(\d+) cover=OK$");
        Assert.True(fp.Success, r.Text());
        int changed = r.GetProperty("changed").GetInt32();
        Assert.True(changed > 0);
        Assert.Equal(changed, int.Parse(fp.Groups[1].Value));
        Assert.Equal(changed, int.Parse(fp.Groups[2].Value));
    }

    [Fact]
    public void CleanAreaRunsToDoneAndThePolicyRefusesASideBelow12()
    {
        // A side of 5 is below the 12 m minimum and is refused as bad_params. A side of 12 takes
        // exactly one stroke.
        var small = _host.Send("dust.clean_area", ("side", 5));
        Assert.Equal("bad_params", small.Code());
        var r = _host.Send("dust.clean_area", ("side", 12));
        Assert.True(r.Ok(), r.Text());
        Assert.StartsWith("area 12 m DONE: strokes 1/1 changedCells=", r.Text());
    }

    [Fact]
    public void AddDustWritesThePlannedDiscsAndTheGameCountsThem()
    {
        // Cleaning first lowers the dust, so the discs added next have cells to raise. The 0.1
        // frames let the game's remaining dust catch up.
        Assert.True(_host.Send("dust.clean_patch", ("units", 3), ("width", 12)).Ok());
        _host.Frames(0.1);
        double before = Remaining();
        var r = _host.Send("exp.adddust", ("units", 3), ("width", 20));
        Assert.True(r.Ok(), r.Text());
        // Three 20 m units are wider than a stroke can merge, so they make three discs of 20 m
        // each.
        Assert.StartsWith("3 gift unit(s) -> 3/3 dust disc(s) of up to 20 m written (", r.Text());
        Assert.True(r.GetProperty("changed").GetInt32() > 0, r.Text());
        _host.Frames(0.1);
        Assert.True(Remaining() > before);
        // No "dust restore: " line may appear in the host log after the add.
        Assert.DoesNotContain("dust restore: ", _host.Log);
    }

    [Fact]
    public void SectorCleanCompletesTheSectorThenRefusesIt()
    {
        OpenSectorHere();
        // The prog count is taken before the job, so only frames that follow the completion are
        // checked.
        int here = Here, seen = _host.Companion.LinesOfType("prog").Count;
        var r = _host.Send("sector.clean", ("count", 1));
        Assert.True(r.Ok(), r.Text());
        Assert.StartsWith("sector " + here + " COMPLETE by the game's own check: strokes=", r.Text());
        Assert.True(World.IsRegionComplete(here));
        // The prog frames follow the completion.
        _host.Pump(() => Progs(seen).Any(p => p.GetProperty("completed").GetInt32() == World.CompletedRegionCount), 3);
        Assert.Equal(World.CompletedRegionCount, Progs(seen).Last().GetProperty("completed").GetInt32());

        // After completion the sector refuses both a second clean and a refill.
        var again = _host.Send("sector.clean", ("count", 1));
        Assert.False(again.Ok());
        Assert.Equal("sector " + here + " is already complete (nothing to do)", again.Text());
        var fill = _host.Send("sector.fill");
        Assert.False(fill.Ok());
        Assert.StartsWith("REFUSED: sector " + here + " is COMPLETE; a completed sector cannot be refilled", fill.Text());
    }

    [Fact]
    public void SectorCleanQueueAnswersOnceWithTheTotalsAndStatusAndCancelAct()
    {
        // Counts earlier "(2/3)" log lines, so the wait below reacts only to this job reaching its
        // second sector.
        int started = Regex.Matches(_host.Log, @"sector\.clean \(2/3\)").Count;
        var job = _host.Begin("sector.clean", ("count", 3));
        var status = _host.Send("sector.status");
        // While running, the status shows pass, stroke and a stroke budget of 160.
        Assert.Matches(@"^sector \d+ pass 1 stroke \d+/\d+ strokes=\d+/160 remaining=", status.Text());
        // The second sector of the queue is cancelled; the one result carries the totals.
        _host.Pump(() => Regex.Matches(_host.Log, @"sector\.clean \(2/3\)").Count > started, 10);
        var cancel = _host.Send("sector.cancel");
        Assert.StartsWith("cancel requested for sector ", cancel.Text());
        var r = _host.End(job);
        Assert.True(r.Ok(), r.Text());   // one sector was completed
        Assert.Matches(@"^1 of 3 sector\(s\) complete by the game's own check: strokes=\d+ changedCells=\d+ \[\d+:ok, \d+:CANCELLED\]; stopped early", r.Text());
        // Once the job has answered, no sector job is left running.
        Assert.Equal("no sector job is running", _host.Send("sector.status").Text());
    }

    [Fact]
    public void SectorFillRaisesTheCellsOfACleanedSector()
    {
        OpenSectorHere();
        int here = Here;
        Assert.True(_host.Send("dust.clean_patch", ("width", 12)).Ok());
        _host.Frames(0.1);
        double before = World.RegionRemainingDust(here);
        var r = _host.Send("sector.fill");
        Assert.True(r.Ok(), r.Text());
        // \2 requires the discs written to equal the discs planned. The filled and raised counts
        // must be at least 1, and the remaining dust before and after is captured for the check
        // below.
        var m = Regex.Match(r.Text(), @"^sector (\d+) refill DONE: discs (\d+)/\2, filled [1-9]\d*, .* raised cells ([1-9]\d*); remaining ([\d.]+) -> ([\d.]+)");
        Assert.True(m.Success, r.Text());
        Assert.Equal(here, int.Parse(m.Groups[1].Value));
        // Remaining dust must rise both in the answer and in the world.
        Assert.True(double.Parse(m.Groups[5].Value, CultureInfo.InvariantCulture) > double.Parse(m.Groups[4].Value, CultureInfo.InvariantCulture));
        Assert.True(World.RegionRemainingDust(here) > before);
    }

    [Theory]
    [InlineData("sector.fill", "cancel requested for the refill", " refill STOPPED (CANCELLED)")]
    [InlineData("dust.clean_area", "cancel requested for the area job", "area 60 m STOPPED (CANCELLED)")]
    public void SectorCancelStopsTheRunningJob(string action, string cancelText, string resultText)
    {
        OpenSectorHere();
        // The job is cancelled straight after Begin. Its single answer must be a failure that
        // carries the cancelled text.
        var job = _host.Begin(action);
        var cancel = _host.Send("sector.cancel");
        Assert.True(cancel.Ok(), cancel.Text());
        Assert.StartsWith(cancelText, cancel.Text());
        var r = _host.End(job);
        Assert.False(r.Ok());
        Assert.Contains(resultText, r.Text());
    }

    [Fact]
    public void ProgressFramesAndTheMapFilesFollowTheRound()
    {
        int seen = _host.Companion.LinesOfType("prog").Count;
        _host.EnsureMenu();
        // Over 1.2 of frames in the menu, exactly one inactive frame is sent, with zeros and -1 as
        // its "no round" values.
        _host.Frames(1.2);
        var inactive = Progs(seen).Where(p => !p.GetProperty("active").GetBoolean()).ToList();
        Assert.Single(inactive);
        Assert.Equal((0, 0, -1.0, -1), (inactive[0].GetProperty("completed").GetInt32(), inactive[0].GetProperty("available").GetInt32(),
            inactive[0].GetProperty("percent").GetDouble(), inactive[0].GetProperty("zone").GetInt32()));

        _host.EnsureRound();
        seen = _host.Companion.LinesOfType("prog").Count;
        Assert.True(_host.Send("dust.clean_patch", ("width", 3)).Ok());
        // True only when the newest frame is active and matches the world's touched count, the
        // zone under the camera and that zone's percent rounded to 3 decimals.
        bool Current()
        {
            var p = Progs(seen).LastOrDefault();
            return p.ValueKind == JsonValueKind.Object && p.GetProperty("active").GetBoolean()
                && p.GetProperty("touched").GetInt32() == World.TouchedRegionCount && p.GetProperty("zone").GetInt32() == Here
                && p.GetProperty("zonePercent").GetDouble() == Math.Round(World.RegionProgress(Here) * 100.0, 3);
        }
        _host.Pump(Current, 3);
        Assert.True(Current(), Progs(seen).LastOrDefault().ToString());
        var last = Progs(seen).Last();
        Assert.True(last.GetProperty("zonePercent").GetDouble() > 0);
        // Available is 22: 24 zones minus 2 ground, matching the map-available file checked below.
        Assert.Equal(22, last.GetProperty("available").GetInt32());
        Assert.Equal(ProgressMath.MoonPercent(World.CompletedRegionCount, 22), last.GetProperty("percent").GetDouble());

        string diag = Path.Combine(_host.BepInExRoot, "zenrano-map-diag.log");
        string Line() => File.Exists(diag) ? File.ReadLines(diag).Last() : "";
        // The diag log's last line must carry the world's current counts.
        string want = "completedRegions=" + World.CompletedRegionCount + " touchedRegions=" + World.TouchedRegionCount + " zones=24";
        _host.Pump(() => Line().Contains(want), 3);
        Assert.Contains(want, Line());
        Assert.Contains("statAvailable=22", Line());
        Assert.Equal("zones=24\nground=2\navailable=22\n", File.ReadAllText(Path.Combine(_host.BepInExRoot, "zenrano-map-available.txt")));
    }

    [Fact]
    public void DustJobsRefuseWithACrewJoinedAndInTheMenu()
    {
        // While a crew is joined, each dust job refuses before changing anything. The finally
        // block makes sure the crew is left even if an assertion fails.
        MoonCrew.Join("crew-7");
        try
        {
            Assert.Equal("a co-op crew is joined; the local-only clean would desync the crew", _host.Send("dust.clean_patch").Text());
            Assert.Equal("a co-op crew is joined; the local-only clean would desync the crew", _host.Send("dust.clean_patch", ("probe", true)).Text());
            Assert.Equal("REFUSED: a co-op crew is joined; the local-only clean would desync the crew", _host.Send("exp.adddust").Text());
            Assert.Equal("a co-op crew is joined; the local-only change would desync the crew", _host.Send("sector.fill").Text());
        }
        finally { MoonCrew.Leave(); }

        // Each action with a long cooldown is tried once: sector.fill with the crew, these two in the menu.
        _host.EnsureMenu();
        try
        {
            // In the menu, every job is refused with the not-in-round text, and diag.dust finds no
            // world.
            Assert.Equal("not in a game round (MoonSession.InGame is false)", _host.Send("dust.clean_patch").Text());
            Assert.Equal("REFUSED: not in a game round (MoonSession.InGame is false)", _host.Send("exp.adddust").Text());
            Assert.Equal("no MoonWorld", _host.Send("diag.dust").Text());
            foreach (var action in new[] { "dust.clean_area", "sector.clean" })
            {
                var r = _host.Send(action);
                Assert.False(r.Ok());
                // The finally block restores a round for the tests that follow.
                Assert.Equal("not in a game round", r.Text());
            }
        }
        finally { _host.EnsureRound(); }
    }
}
