/*
 * Drives the plug-in's timed effects through the shared host and checks that each one takes hold
 * and then comes back. Each test sends commands with Ok or Send and checks the reply text. It then
 * runs frames so the effect reaches the game, reads the game objects back, and ends the effects
 * with fx.stop through StopAll. The constructor records the log length in _mark, so StopAll
 * searches only the log written since this test began for each effect's RESTORED line. The effects
 * touch shared state such as Time.timeScale, the main camera and the global volume, so the tests
 * belong to the one host collection.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using Il2CppInterop.Runtime;
using MoonCleaners;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Xunit;

namespace Tests.Plugin;

// Issue jobs: the timed effects (player, camera and time, tool/bag/vehicle, world and screen, teleports,
// book-keeping), sent by the companion to the round the example runs. Each is ended by fx.stop.
[Collection("host")]
public class EffectTests
{
    private readonly HostFixture _host;
    /// <summary>
    /// Log length when this test instance was built; xUnit makes a new instance per test, so log
    /// checks here skip lines written by earlier tests on the shared host.
    /// </summary>
    private readonly int _mark;
    public EffectTests(HostFixture host)
    {
        // Starts a round if none is running, so the walker, camera and world objects looked up
        // below exist.
        _host = host; _host.EnsureRound();
        _mark = _host.Log.Length;
    }

    /// <summary>
    /// Sends the action and asserts the reply is a result with ok true, with the reply text in the
    /// failure message; returns the text for the caller's own checks.
    /// </summary>
    private string Ok(string action, params (string, object?)[] p)
    {
        var r = _host.Send(action, p);
        Assert.True(r.Ok(), action + ": " + r.Text());
        return r.Text();
    }

    /// <summary>fx.stop restores the named effects, and the log says so.</summary>
    private void StopAll(params string[] keys)
    {
        // The reply's count must equal the number of keys passed. For example, three keys expect
        // "restored 3 timed effect(s)", so an effect left running and not listed fails here.
        Assert.Equal("restored " + keys.Length + " timed effect(s)", Ok("fx.stop"));
        string log = _host.Log.Substring(_mark);
        foreach (var k in keys) Assert.Contains("timed " + k + ": RESTORED", log);
    }

    /// <summary>
    /// Looked up on every access, so after a new round the property finds the new walker.
    /// </summary>
    private static MoonWalker Walker => UnityEngine.Object.FindFirstObjectByType<MoonWalker>();

    [Fact]
    public void PlayerEffectsChangeTheWalkerAndComeBack()
    {
        var w = Walker;
        var s = w.world.settings;
        var lamp = UnityEngine.Object.FindFirstObjectByType<MoonHelmetLamp>();
        // Knocked over by the game, not by the plug-in: pl.freeze is refused, and the walker is
        // recovered before the effects are stacked.
        w.Knock(); // knocked over by the game
        Assert.Equal("REFUSED: the player is already knocked over", _host.Send("pl.freeze").Text());
        w.Recover();

        // Six player effects are stacked at once; each reply reports the value before and after.
        Assert.Contains("EquipmentSpeedMultiplier 1 -> 2 (confirmed)", Ok("pl.speed", ("factor", 2)));
        Assert.Contains("knocked=True", Ok("pl.freeze"));
        Assert.Contains("boosts 3 -> 0", Ok("pl.jetpack_off"));
        Assert.Contains("gravity 1.62 (base 1.62) jumpHeight 4.8 (base 1.2)", Ok("pl.superjump", ("factor", 2.5)));
        // zerog is applied on top of superjump, but the reported base values stay 1.62 and 1.2,
        // the ones fx.stop puts back at the end.
        Assert.Contains("gravity 0.16 (base 1.62) jumpHeight 38.4 (base 1.2)", Ok("pl.zerog"));
        Assert.Contains("1 helmet lamp(s) (were on: True), 1 light(s)", Ok("pl.lights_off"));
        // A tenth of a second of frames lets the effects reach the game objects before they are
        // read.
        _host.Frames(0.1);
        Assert.Equal((2f, true, 0, false, false), (w.EquipmentSpeedMultiplier, w.Knocked, w.BoostsLeft, lamp.On, lamp.GetComponent<Light>().enabled));
        // Rounded because the stored values are float results; gravity is compared to three places
        // where the reply printed 0.16.
        Assert.Equal((0.162f, 38.4f), ((float)Math.Round(s.gravity, 3), (float)Math.Round(s.jumpHeight, 2)));
        // pl.speed was started first and is listed first.
        Assert.StartsWith("active timed effects: pl.speed (", Ok("fx.active"));
        StopAll("pl.speed", "pl.freeze", "pl.jetpack_off", "pl.superjump", "pl.zerog", "pl.lights_off");
        // Every value is back after the stop: multiplier 1, standing, 3 boosts, and the lamp and
        // its Light on.
        Assert.Equal((1f, false, 3, true, true), (w.EquipmentSpeedMultiplier, w.Knocked, w.BoostsLeft, lamp.On, lamp.GetComponent<Light>().enabled));
        Assert.Equal((1.62f, 1.2f), (s.gravity, s.jumpHeight));

        // Heavy also slows the walk; the jetpack is refilled while it flies; the walk goes backwards.
        Assert.Contains("gravity 3.24 (base 1.62) jumpHeight 0.6 (base 1.2)", Ok("pl.heavy", ("factor", 2)));
        // With boosts set to 1 below, the read-back of 3 after moving shows the refill.
        Ok("pl.jetpack_inf");
        Ok("pl.reverse");
        // The start position and forward direction are saved before moving. The walk is judged
        // along the old forward, and p0 is where the walker is put back.
        Vector3 p0 = w.transform.position, fwd = w.transform.forward;
        w.BoostsLeft = 1;
        w.moveForward.Press(true);
        _host.Frames(0.3);
        w.moveForward.Press(false);
        // The 0.6 multiplier comes from pl.heavy; the boosts rose from 1 back to 3 while forward
        // was held.
        Assert.Equal((0.6f, 3), (w.EquipmentSpeedMultiplier, w.BoostsLeft));
        // Holding forward for 0.3 s under pl.reverse must move the walker more than 0.2 m against
        // the saved forward direction.
        Assert.True(Vector3.Dot(w.transform.position - p0, fwd) < -0.2f, "the walker did not walk backwards");
        StopAll("pl.heavy", "pl.jetpack_inf", "pl.reverse");
        // Teleported back after the stop, so later tests start from the original spot.
        w.Teleport(p0, false);
        Assert.Equal((1f, 1.62f, 1.2f), (w.EquipmentSpeedMultiplier, s.gravity, s.jumpHeight));

        // A suit without a jetpack gets none (a fresh round brings the suit back).
        UnityEngine.Object.Destroy(w.GetComponent<MoonPrototypeEquipment>());
        // With the equipment component destroyed there are no boosts, so pl.jetpack_inf is
        // refused.
        Assert.Equal("REFUSED: the suit has no jetpack boosts (buy the jetpack first)", _host.Send("pl.jetpack_inf").Text());
        // Going to the menu and starting a new round rebuilds the suit for the tests that follow.
        _host.EnsureMenu();
        _host.EnsureRound();
    }

    [Fact]
    public void CameraZoomAndTimeScaleComeBack()
    {
        var cam = Camera.main;
        // The zoom multiplies the field of view: 60 × 1.5 = 90.
        Assert.Contains("field of view 60 -> 90", Ok("cam.zoom", ("factor", 1.5)));
        Assert.Contains("Time.timeScale 0.5", Ok("time.scale", ("factor", 0.5)));
        // A second time.scale while 0.5 is in force is refused, because the scale is no longer 1.
        Assert.Equal("REFUSED: the game's time scale is 0.5 (paused or already changed)", _host.Send("time.scale").Text());
        _host.Frames(0.1);
        Assert.Equal((90f, 0.5f), (cam.fieldOfView, Time.timeScale));
        StopAll("cam.zoom", "time.scale");
        Assert.Equal((60f, 1f), (cam.fieldOfView, Time.timeScale));
    }

    [Fact]
    public void ToolBagAndVehicleComeBack()
    {
        var inv = UnityEngine.Object.FindFirstObjectByType<MoonDustInventory>();
        // The held tool is captured first so its cleaningWidth can be read back after fx.stop.
        var tool = inv.HeldTool;
        Assert.Contains("Hand Brush cleaningWidth 1.3 -> 2.6, ApplyUpgrades called", Ok("tool.width", ("factor", 2)));
        Assert.Contains("containerKg 20 -> 40, CapacityKg 20.0 -> 40.0", Ok("bag.capacity", ("factor", 2)));
        Assert.Contains("SpeedFactor 1 -> 2 (driven False)", Ok("veh.speed", ("factor", 2)));
        _host.Frames(0.1);
        // The vehicle is found by its changed SpeedFactor; Single fails if no vehicle, or more
        // than one, has factor 2.
        var veh = UnityEngine.Object.FindObjectsByType<MoonPrototypeVehicle>(FindObjectsSortMode.None).Single(v => v.SpeedFactor == 2f);
        // Doubled values: width 1.3 × 2 = 2.6, capacity 20 × 2 = 40, and a maximum speed of 8 × 2
        // = 16.
        Assert.Equal((2.6f, 40f, 16f), (tool.cleaningWidth, inv.CapacityKg, veh.MaximumSpeed));
        StopAll("tool.width", "bag.capacity", "veh.speed");
        Assert.Equal((1.3f, 20f, 8f), (tool.cleaningWidth, inv.CapacityKg, veh.MaximumSpeed));
    }

    /// <summary>
    /// Each world-light or screen effect builds a global post-processing volume and turns on the
    /// camera's post-processing; stopping it removes both.
    /// </summary>
    [Theory]
    [InlineData("world.night", 5)]
    [InlineData("world.noon", 5)]
    [InlineData("scr.fisheye", 3)]
    [InlineData("scr.tunnel", 3)]
    [InlineData("scr.film", 3)]
    [InlineData("scr.disco", 3)]
    [InlineData("scr.blackout", 3)]
    public void ScreenEffectsHoldAGlobalVolumeForTheirLife(string action, int duration)
    {
        var cam = Camera.main;
        var data = cam.GetComponent<UniversalAdditionalCameraData>();
        // The reply notes that post-processing was off before, which is the state the check after
        // StopAll expects to see back.
        Assert.Contains("global volume added (camera post-processing was False)", Ok(action, ("duration", duration)));
        _host.Frames(0.1);
        var vol = UnityEngine.Object.FindFirstObjectByType<Volume>();
        var p = vol.sharedProfile;
        Assert.True(vol.isGlobal && data.renderPostProcessing);
        // Each action is checked by one volume component; the default case covers scr.blackout and
        // its black colour filter.
        Assert.True(action switch
        {
            "world.night" => p.TryGet(out ColorAdjustments ca) && ca.postExposure.value == -3.2f,
            "world.noon" => p.TryGet(out ColorAdjustments ca) && ca.postExposure.value == 1.3f,
            "scr.fisheye" => p.TryGet(out LensDistortion ld) && ld.intensity.value == -0.6f && cam.fieldOfView > 80f,
            "scr.tunnel" => p.TryGet(out Vignette v) && v.intensity.value == 0.7f && v.rounded.value,
            "scr.film" => p.TryGet(out FilmGrain g) && g.intensity.value == 0.7f,
            "scr.disco" => p.TryGet(out ColorAdjustments ca) && ca.hueShift.overrideState,
            _ => p.TryGet(out ColorAdjustments ca) && ca.colorFilter.value.Equals(Color.black),
        }, action + " did not build its profile");
        StopAll(action);
        // After the stop, the destroyed volume compares equal to null through Unity's equality.
        // Post-processing is off again, and the fisheye's wider field of view is back to 60.
        Assert.True(vol == null && !data.renderPostProcessing && Math.Abs(cam.fieldOfView - 60f) < 0.01f);
    }

    [Fact]
    public void WorldEffectsActAndComeBack()
    {
        var cam = Camera.main;
        var robot = UnityEngine.Object.FindFirstObjectByType<MoonRobotVacuum>();
        // Points from the world centre to the camera; a camera drawn upside down has an up vector
        // with a negative dot against it.
        Vector3 up = (cam.transform.position - Walker.world.transform.position).normalized;
        Assert.Contains("2 robot(s)", Ok("world.robots"));
        Assert.Contains("field of view shakes by +-4 degrees", Ok("world.quake"));
        Ok("world.storm", ("factor", 1));
        Ok("scr.flip");
        // Drawn after the flip's own begin handler: sees the camera as it is drawn.
        float upSeen = 1f;
        // Converted to an Il2Cpp delegate so it can join the render pipeline's event; it keeps the
        // dot for the last camera drawn.
        var probe = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<ScriptableRenderContext, Camera>>(
            new Action<ScriptableRenderContext, Camera>((_, c) => upSeen = Vector3.Dot(c.transform.up, up)));
        RenderPipelineManager.beginCameraRendering += probe;
        // world.robots holds the robot still: its position must not change during these frames,
        // but must change after the stop.
        Vector3 at = robot.transform.position;
        _host.Frames(0.2);
        Assert.Equal(at, robot.transform.position);
        // The quake shakes the field of view by up to 4 degrees around 60, so it lies in 56..64
        // but not exactly at 60.
        Assert.InRange(cam.fieldOfView, 56f, 64f);
        Assert.NotEqual(60f, cam.fieldOfView);
        // world.storm turns on exponential fog.
        Assert.True(RenderSettings.fog && RenderSettings.fogMode == FogMode.Exponential);
        Assert.True(upSeen < 0f, "the main camera was not drawn upside down");
        StopAll("world.robots", "world.quake", "world.storm", "scr.flip");
        // Detached so the probe does not keep running in later tests.
        RenderPipelineManager.beginCameraRendering -= probe;
        // The flip's restore line must report a non-zero count of flipped frames; the pattern
        // rejects 0.
        Assert.Matches(new Regex(@"timed scr\.flip: RESTORED .* drew [1-9]\d* flipped frame"), _host.Log);
        Assert.True(Vector3.Dot(cam.transform.up, up) > 0f && Math.Abs(cam.fieldOfView - 60f) < 0.01f && !RenderSettings.fog);
        _host.Frames(0.1);
        // With the robots effect ended, the robot moves again within 0.1 s.
        Assert.NotEqual(at, robot.transform.position);

        // Screen effects share one volume; one that adds a component already there is refused, as URP throws.
        Ok("scr.tunnel", ("duration", 3));
        Ok("scr.disco");
        Assert.Equal(1, UnityEngine.Object.FindObjectsByType<Volume>(FindObjectsSortMode.None).Length);
        Assert.Equal("REFUSED: could not build the effect: InvalidOperationException: Component already exists in the volume",
            _host.Send("world.night").Text());
        // The tunnel ends first: its vignette leaves the shared profile, the disco's colours stay.
        var shared = UnityEngine.Object.FindFirstObjectByType<Volume>().sharedProfile;
        // Runs frames for up to 5 s, until the tunnel's 3 s run has logged its restore.
        _host.Pump(() => _host.Log.Substring(_mark).Contains("timed scr.tunnel: RESTORED"), 5);
        Assert.True(!shared.TryGet(out Vignette _) && shared.TryGet(out ColorAdjustments _));
        StopAll("scr.disco");
        Assert.Null(UnityEngine.Object.FindFirstObjectByType<Volume>());
    }

    [Fact]
    public void TeleportsMoveThePlayerAndTheJailIsBuiltAndRemoved()
    {
        var w = Walker;
        Vector3 p0 = w.transform.position;
        var col = UnityEngine.Object.FindFirstObjectByType<MoonCollector>();
        // The distance is parsed with the invariant culture so the decimal point reads the same on
        // any locale; the move must exceed 1 m.
        var moved = Regex.Match(Ok("pl.tobase"), @"^Teleport to the collector: moved ([\d.]+) m$");
        Assert.True(moved.Success && float.Parse(moved.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) > 1f);
        // The player lands between 1 and 6 m from the collector.
        Assert.InRange(Vector3.Distance(w.transform.position, col.transform.position), 1f, 6f);

        Assert.Contains("VISIBLE: pad + 16 red wall segments + barrier tape", Ok("pl.jail", ("duration", 3)));
        // FindObjectsOfTypeAll also returns inactive objects; the jail is found by name and must
        // be the only one.
        var jail = Resources.FindObjectsOfTypeAll<GameObject>().Single(g => g.name == "ZenraNo Jail");
        Assert.Equal(36, jail.transform.childCount);
        Vector3 inside = w.transform.position;
        // A 5 m jump sideways out of the jail must be pulled back within 0.1 s to less than 2.9 m
        // from the inside point.
        w.Teleport(inside + w.transform.right * 5f, false);
        _host.Frames(0.1);
        Assert.True(Vector3.Distance(w.transform.position, inside) < 2.9f, "the guard did not bring the player back");
        StopAll("pl.jail");
        // The jail object is destroyed by the stop, so Unity's equality reports it as null.
        Assert.True(jail == null);
        w.Teleport(p0, false);
    }

    [Fact]
    public void ActiveListsExtensionsAndFramesFollowEveryChange()
    {
        // Counts the fx lines already received, so the pump waits for a frame sent after cam.zoom
        // started.
        int seen = _host.Companion.LinesOfType("fx").Count;
        Ok("pl.speed", ("factor", 1.5), ("duration", 5));
        // A second pl.speed with the same factor extends the running one instead of starting
        // another: 5 s + 5 s = 10 s left, and the multiplier stays 1.5.
        Assert.Equal("speed x1.5 is already active: 5 s were added, 10 s left; the first settings stay; EquipmentSpeedMultiplier 1.5 -> 1.5 (confirmed)",
            Ok("pl.speed", ("factor", 1.5), ("duration", 5)));
        Ok("cam.zoom", ("duration", 3));
        // The list gives each effect's seconds left in start order, then a player status part
        // after the bar.
        Assert.Matches(@"^active timed effects: pl\.speed \(10 s left\) cam\.zoom \(3 s left\) \| player: boosts ", Ok("fx.active"));
        _host.Pump(() => _host.Companion.LinesOfType("fx").Skip(seen).Any(l => l.Contains("cam.zoom")), 2);
        // The latest fx frame lists the effects in start order; pl.speed's full 10 s must read
        // 9900 to 10000 ms.
        var frame = JsonDocument.Parse(_host.Companion.LinesOfType("fx").Last()).RootElement.GetProperty("effects");
        Assert.Equal(("pl.speed", "cam.zoom"), (frame[0].GetProperty("key").GetString(), frame[1].GetProperty("key").GetString()));
        Assert.InRange(frame[0].GetProperty("totalMs").GetInt64(), 9900, 10000);
        StopAll("pl.speed", "cam.zoom");
        // After the stop, a frame with an empty effects array must arrive.
        _host.Pump(() => _host.Companion.LinesOfType("fx").Last().Contains("\"effects\":[]"), 2);
        Assert.Contains("\"effects\":[]", _host.Companion.LinesOfType("fx").Last());
        Assert.Equal(1f, Walker.EquipmentSpeedMultiplier);
    }
}
