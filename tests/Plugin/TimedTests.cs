/*
 * Drives the static Timed registry through the shared host, whose frames run the effects' ticks.
 * Start calls begin once and either refuses or registers the effect; a second Start on an active
 * key only extends it. Expiry, StopAll, a throwing tick or late tick, and the round's end each run
 * the restore callback once. Tests count callback calls in locals and read Timed's log lines,
 * snapshots and descriptions.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;
using ZenraNo.MoonSweepers;

namespace Tests.Plugin;

// Timed's rules: start (begin accepts or refuses), extend, expire, stop, and the round's end; its tick runs in the
// plug-in's frames.
[Collection("host")]
public class TimedTests
{
    private readonly HostFixture _host;
    /// <summary>
    /// Each test starts in a round; the round-end test leaves and comes back.
    /// </summary>
    public TimedTests(HostFixture host) { _host = host; _host.EnsureRound(); }

    [Fact]
    public void StartRunsBeginOnceTicksAndRestoresOnExpiry()
    {
        int begins = 0, ticks = 0, restores = 0;
        // A non-null string from begin refuses the start, and its restore is never run, as the
        // later restores count of 1 shows.
        Assert.False(Timed.Start("t.no", "refused", 5, () => "not now", null, () => restores++, out string text));
        Assert.Equal(("REFUSED: not now", false), (text, Timed.IsActive("t.no")));

        // A null from begin accepts the effect.
        Assert.True(Timed.Start("t.a", "effect a", 0.3f, () => { begins++; return null; }, () => ticks++, () => restores++, out text));
        Assert.Equal("effect a started for 0.3 s (restored by itself)", text);
        Assert.True(Timed.IsActive("t.a"));
        // Waits, with a limit of 3, for expiry to run the restore.
        _host.Pump(() => restores > 0, 3);
        Assert.Equal((1, true, 1, false), (begins, ticks > 0, restores, Timed.IsActive("t.a")));
        // Expiry is logged after 0.3 or 0.4 s, allowing for frame timing.
        Assert.Matches(new Regex(@"timed t\.a: RESTORED t=[\d.]+ after 0\.[34] s \(expired\)"), _host.Log);
    }

    [Fact]
    public void ASecondStartOnlyExtendsFromTheLaterOfEndAndNowUpToTenMinutes()
    {
        int begins = 0;
        Func<string> begin = () => { begins++; return null; };
        Timed.Start("t.x", "x", 2, begin, null, null, out _);
        // The second call's begin and name are ignored: 2 s plus 3 s leaves 5 s, and begins stays
        // at 1.
        Assert.True(Timed.Start("t.x", "other", 3, () => "ignored", null, null, out string text));
        Assert.Equal("other is already active: 3 s were added, 5 s left; the first settings stay", text);
        Timed.Start("t.x", "x", 900, begin, null, null, out _);
        // 900 s added to about 5 s left is capped at ten minutes.
        Assert.InRange(Timed.Snapshot().Single(f => f.Key == "t.x").LeftMs, 599_000, 600_000);

        // Ended but not yet ticked: the added time counts from now.
        Timed.Start("t.y", "y", 0.05f, begin, null, null, out _);
        // The test thread blocks, so no frame ticks t.y: it has ended but is still registered.
        Thread.Sleep(200);
        Timed.Start("t.y", "y", 1, begin, null, null, out _);
        var y = Timed.Snapshot().Single(f => f.Key == "t.y");
        Assert.InRange(y.LeftMs, 900, 1000);
        // The total is about 50 ms planned, plus about 200 ms overdue, plus 1000 added, near 1250
        // ms.
        Assert.InRange(y.TotalMs, 1150, 1400);
        Assert.Equal(2, begins);
        // Only t.x and t.y remain; begins counts one per key, so extensions never call begin.
        Assert.Equal(2, Timed.StopAll());
    }

    [Fact]
    public void StopRestoresEachOnceLastFirstAndAFailingRestoreIsNotRetried()
    {
        var order = new List<string>();
        Timed.Start("t.1", "1", 60, () => null, null, () => order.Add("1"), out _);
        Timed.Start("t.2", "2", 60, () => null, null, () => throw new InvalidOperationException("boom"), out _);
        Timed.Start("t.3", "3", 60, () => null, null, () => order.Add("3"), out _);
        // Describe lists effects in start order.
        Assert.StartsWith("active timed effects: t.1 (60 s left) t.2 (60 s left) t.3 (60 s left) | player: ", Timed.Describe());
        Assert.Equal(3, Timed.StopAll());
        // Restores run last-started first; t.2's throw does not stop t.1 from restoring.
        Assert.Equal(new[] { "3", "1" }, order);
        Assert.Contains("timed t.2: restore failed: InvalidOperationException: boom", _host.Log);
        Assert.Contains("timed t.3: RESTORED", _host.Log);
        // The failed t.2 was still removed, so a second StopAll finds nothing to retry.
        Assert.Equal(0, Timed.StopAll());
        Assert.StartsWith("no timed effect is active | player: ", Timed.Describe());
    }

    [Fact]
    public void ATickOrLateTickThatThrowsEndsItsEffectWithARestore()
    {
        int tickRestores = 0, lateRestores = 0;
        Timed.Start("t.tick", "tick", 60, () => null, () => throw new Exception("t"), () => tickRestores++, out _);
        // The late tick is passed after the out parameter, with null in between.
        Timed.Start("t.late", "late", 60, () => null, null, () => lateRestores++, out _, null, () => throw new Exception("l"));
        // Waits for both effects to end, with a limit of 2.
        _host.Pump(() => Timed.Count == 0, 2);
        Assert.Equal((1, 1), (tickRestores, lateRestores));
        Assert.Contains("timed t.tick: tick failed, effect ended: Exception: t", _host.Log);
        Assert.Contains("timed t.late: late tick failed, effect ended: Exception: l", _host.Log);
    }

    [Fact]
    public void TheRoundsEndRestoresEveryEffect()
    {
        int restores = 0;
        Timed.Start("t.round", "round", 60, () => null, null, () => restores++, out _);
        _host.EnsureMenu();
        // Leaving the round restores the effect at once and empties the registry.
        Assert.Equal((1, 0), (restores, Timed.Count));
        Assert.Matches(new Regex(@"timed t\.round: RESTORED .* \(round ended\)"), _host.Log);
        _host.EnsureRound();
    }
}
