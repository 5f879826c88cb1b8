/*
 * Checks the plug-in inside the shared "host" fixture: the start-up log order, the single
 * persistent host object, the page sandbox, the bridge handshake and frame stream, diag.state,
 * presentation commands and policy refusals. The constructor puts the fixture back into a round
 * before each test, and tests that switch to the menu switch back at their end. Commands go
 * through _host.Command, and the companion's received lines are read by type.
 */
using System.Linq;
using System.Text.RegularExpressions;
using MoonCleaners;
using UnityEngine;
using Xunit;
using ZenraNo.MoonSweepers;

namespace Tests.Plugin;

// Issue jobs: plug-in start and lifecycle, page sandbox, bridge connection, command policy, diag.state, presentation.
[Collection("host")]
public class StartTests
{
    private readonly HostFixture _host;
    /// <summary>
    /// Every test starts in a round, whatever the previous test left.
    /// </summary>
    public StartTests(HostFixture host) { _host = host; _host.EnsureRound(); }

    /// <summary>
    /// Asserts that the marks appear in the log in the given order without overlapping, failing
    /// with the first mark not found.
    /// </summary>
    private static void InOrder(string log, params string[] marks)
    {
        // Each search starts just past the previous match, so a mark printed earlier than its
        // predecessor fails.
        int at = 0;
        foreach (var mark in marks)
        {
            // Ordinal comparison matches the log text exactly, with no culture rules.
            int i = log.IndexOf(mark, at, System.StringComparison.Ordinal);
            Assert.True(i >= 0, "log lacks, in order: " + mark);
            at = i + mark.Length;
        }
    }

    [Fact]
    public void LoadsThenBuildsOneHiddenHostOnTheMenuThatOutlivesScenes()
    {
        InOrder(_host.Log,
            "ZenraNo Moon Sweeper adapter loaded",
            "Subscribed to SceneManager.sceneLoaded",
            "Creating the persistent host (trigger: sceneLoaded MainMenu)",
            "Host after DontDestroyOnLoad: host scene=\"DontDestroyOnLoad\"",
            "] Awake", "] OnEnable", "GameBridge started", "] Start", "first Update on the main thread",
            "Sandbox done:", "bridge: ready", "HUD: ZenraNo connected (session 1)");

        // A second menu load is not a second host.
        _host.EnsureMenu();
        // A menu load followed by a round reaches the host trigger again; the log must show it
        // ignored.
        _host.EnsureRound();
        Assert.Contains("Host already requested; ignoring trigger", _host.Log);
        // Exactly one NoticeProbe exists, living in the DontDestroyOnLoad scene and hidden with
        // HideAndDontSave.
        var probes = Object.FindObjectsByType<NoticeProbe>(FindObjectsSortMode.None);
        Assert.Equal(1, probes.Length);
        Assert.Equal("DontDestroyOnLoad", probes[0].gameObject.scene.name);
        Assert.Equal(HideFlags.HideAndDontSave, probes[0].gameObject.hideFlags);
    }

    [Fact]
    public void SandboxPassesEveryPageCheck()
    {
        var r = _host.Command("diag.sandbox");
        Assert.True(r.Ok(), r.Text());
        // The count passed must be a positive integer with no leading zero, and the failed count
        // exactly 0.
        Assert.Matches(new Regex(@"^page sandbox: [1-9]\d* passed, 0 failed$"), r.Text());
    }

    [Fact]
    public void BridgeSaysHelloWithTheTokenAndStreamsFrames()
    {
        // Only the first hello line is read; its token must equal the one the companion holds.
        var hello = System.Text.Json.JsonDocument.Parse(_host.Companion.LinesOfType("hello")[0]).RootElement;
        Assert.Equal(_host.Companion.Token, hello.GetProperty("token").GetString());
        Assert.Contains("diag.state", hello.GetProperty("capabilities").EnumerateArray().Select(c => c.GetString()));
        // Pumps frames until both a prog and an fx line have arrived, with a limit of 5.
        _host.Pump(() => _host.Companion.LinesOfType("prog").Count > 0 && _host.Companion.LinesOfType("fx").Count > 0, 5);
        Assert.NotEmpty(_host.Companion.LinesOfType("prog"));
        Assert.NotEmpty(_host.Companion.LinesOfType("fx"));
    }

    [Fact]
    public void StateReportsTheRoundFromTheGame()
    {
        var r = _host.Command("diag.state");
        Assert.True(r.Ok());
        // The round's flags in the exact order and spelling diag.state prints them.
        Assert.Contains("scene=MoonBase inGame=True loading=False crewJoined=False world=True camera=True hud=True", r.Text());
    }

    [Fact]
    public void PresentationActsOnTheRoundAndRefusesInTheMenu()
    {
        var r = _host.Command("diag.notice", ("text", "hello"));
        Assert.True(r.Ok(), r.Text());
        Assert.True(Object.FindFirstObjectByType<MoonPlayerHud>().notice.Showing);
        Assert.True(_host.Command("diag.popup").Ok());
        Assert.NotNull(Object.FindFirstObjectByType<MoonMoneyPopup>());
        // The text echoes the count passed in.
        Assert.Equal("confetti burst (5)", _host.Command("fx.confetti", ("count", 5)).Text());
        Assert.True(_host.Command("fx.banner", ("title", "a"), ("subtitle", "b")).Ok());

        // In the menu the same commands fail with messages naming why, and the round is restored
        // afterwards for the following tests.
        _host.EnsureMenu();
        Assert.Contains("inGame=False", _host.Command("diag.state").Text());
        r = _host.Command("diag.popup");
        Assert.False(r.Ok());
        Assert.StartsWith("popup not spawned: ", r.Text());
        Assert.Equal("Camera.main not available", _host.Command("fx.confetti").Text());
        Assert.StartsWith("notice not shown: ", _host.Command("diag.notice").Text());
        _host.EnsureRound();
    }

    [Fact]
    public void PolicyRefusesWhatTheCatalogDoesNotAllow()
    {
        Assert.Equal("unknown_action", _host.Command("no.such").Code());
        Assert.Equal("bad_params", _host.Command("pl.speed", ("factor", 9)).Code());
        Assert.Equal("bad_params", _host.Command("diag.state", ("x", 1)).Code());
        Assert.True(_host.Command("diag.wallet").Ok());
        // Issued straight after a success, so diag.wallet's own cooldown refuses it.
        var again = _host.Command("diag.wallet");
        Assert.Equal("rate_limited", again.Code());
        Assert.Contains("cooling down", again.GetProperty("message").GetString());
    }
}
