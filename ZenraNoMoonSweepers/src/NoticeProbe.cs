using System;
using BepInEx.Configuration;
using BepInEx.Logging;
using Il2CppInterop.Runtime;
using MoonCleaners;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ZenraNo.MoonSweepers;

/// <summary>
/// One instance per host object. The once-per-process guards are static, so a second instance still
/// runs each timeline step at most once, while retry counters and due times belong to each
/// instance.
/// </summary>
public class NoticeProbe : MonoBehaviour
{
    // The one sandbox run happens in Update once the game is up (the sandbox needs no
    // world). It must run on the Unity main thread because it allocates Il2Cpp arrays.
    private static bool s_sandboxRun;
    // Set once the notice is attempted. One attempt per process is enough.
    private static bool s_noticeAttempted;
    /// <summary>
    /// Set either on the first pass that finds Camera.main or when the give-up window runs out;
    /// both paths then schedule the dust step.
    /// </summary>
    private static bool s_popupAttempted;
    private const string PopupText = "ZenraNo test";
    private const bool PopupStyleMoney = true;
    private const float PopupDistance = 3f;
    private const float PopupDelayAfterNotice = 5f;
    // The game takes a moment to create its main Camera; on a menu scene there may
    // never be one, so give up after this many seconds. The notice already showed.
    private const float PopupGiveUpSeconds = 30f;

    // Timeline switches. With AutoTimeline off, Update only pumps the bridge, runs the
    // sandbox once and logs heartbeats; the notice, popup and dust steps stay idle.
    private static readonly bool EnableHudNotice = true;
    private static readonly bool AutoTimeline = false;
    private const float DustDelayAfterPopup = 4f;
    private const float DustDistance = 2.5f;
    // One dust probe is enough for the life of the process, like the other timeline
    // steps. It waits for the popup timer.
    private static bool s_dustAttempted;
    private const string NoticeText = "ZenraNo connected";
    private const float NoticeSeconds = 4f;
    private const float RetryIntervalSeconds = 2f;
    // If the HUD never appears (e.g. main menu), stop retrying quietly after this long.
    private const float GiveUpAfterSeconds = 1800f;
    // While waiting, log a calm "still waiting" line at most every Nth check so the log
    // shows the retry loop is alive without adding a line every 2 seconds.
    private const int LogEveryNthMiss = 15;
    // Stop retrying only after this many genuine lookup failures (not "HUD not found").
    private const int MaxFailures = 3;
    // Heartbeat log times in seconds, measured from the first Update on the main thread.
    private static readonly float[] HeartbeatAtSeconds = { 10f, 60f };

    private float _nextCheck;
    private int _misses;
    private int _failures;
    private bool _finished;
    private int _startCalls;       // Start() proof-of-life; expect exactly 1
    private int _updateCalls;      // Update() proof-of-life
    private int _heartbeats;        // heartbeat logs printed (at most HeartbeatAtSeconds.Length)
    private float _nextPopupCheck;
    private float _popupAt = -1f;   // realtime when the popup is due; -1 until the notice succeeds
    private float _dustAt = -1f;    // realtime when the dust action is due; -1 until then
    private float _startedAt = -1f; // realtime of the first Update on the main thread, for the heartbeats
    private string _host = "?";    // host GameObject, cached for Trace (never re-read after destroy)

    public NoticeProbe(IntPtr ptr) : base(ptr) { }

    // Lifecycle tracing: each callback logs, so the log shows which ones fire and how often.

    private void Awake() { CacheHost(); Trace("Awake"); }

    private void OnEnable() { Trace("OnEnable"); }

    private void Start()
    {
        _startCalls++;
        Trace("Start");
        try { SceneDiagnostics.LogHostScene("Start " + _host, gameObject); }
        catch { /* diagnostics only */ }
    }

    private void OnDisable()
    {
        Trace("OnDisable");
        try
        {
            Plugin.Logger?.LogInfo($"NoticeProbe[{_host}] OnDisable state: activeSelf={gameObject.activeSelf} activeInHierarchy={gameObject.activeInHierarchy} enabled={enabled}");
        }
        catch (Exception e)
        {
            Plugin.Logger?.LogWarning($"OnDisable state unreadable: {e.GetType().Name}");
        }
        SceneDiagnostics.Snapshot("OnDisable " + _host);
        // One listing of the host's own scene and one of the active scene.
        try { SceneDiagnostics.LogRoots("OnDisable DDOL scene", gameObject.scene); } catch { }
        try { SceneDiagnostics.LogRoots("OnDisable active scene", SceneManager.GetActiveScene()); } catch { }
    }

    /// <summary>
    /// The bridge is stopped before the diagnostics below because Snapshot is not wrapped in a try,
    /// so a throw there cannot skip the stop.
    /// </summary>
    private void OnDestroy()
    {
        // Stop the bridge first.
        GameBridge.Stop();
        Trace($"OnDestroy (starts={_startCalls} updates={_updateCalls})");
        SceneDiagnostics.Snapshot("OnDestroy " + _host);
        try { SceneDiagnostics.LogRoots("OnDestroy host scene", gameObject.scene); } catch { }
    }

    // gameObject is a live native wrapper only while Unity keeps its backing object;
    // reading it after destruction throws, so the name and id are captured once here.
    private void CacheHost()
    {
        try { _host = gameObject.name + "#" + gameObject.GetInstanceID(); } catch { }
    }

    // Prefixed with the host so an excess instance is identifiable; never throws.
    private void Trace(string what)
    {
        try { Plugin.Logger?.LogInfo($"NoticeProbe[{_host}] {what} [frame={Time.frameCount} t={Time.realtimeSinceStartup:F1}s]"); }
        catch { /* a log call must never be the thing that throws */ }
    }

    // Logs what an AddComponent call actually produced. A null return is the raw
    // signal for "the runtime interop rejected this component type"; a non-null
    // wrapper is read from both the static class and the live instance.
    internal static void Describe(string label, NoticeProbe c)
    {
        var log = Plugin.Logger;
        // Nothing is logged until the plugin logger exists.
        if (log == null) return;

        if (c == null)
        {
            log.LogWarning($"{label}: AddComponent returned null");
            return;
        }
        try
        {
            IntPtr p = c.Pointer;
            GameObject g = c.gameObject;
            log.LogInfo($"{label}: component Pointer=0x{p.ToInt64():X} host=\"{g.name}\" id={g.GetInstanceID()} " +
                        $"activeInHierarchy={g.activeInHierarchy} enabled={c.enabled} isActiveAndEnabled={c.isActiveAndEnabled} " +
                        $"hideFlags={(int)g.hideFlags}");
        }
        catch (Exception e) { log.LogError($"{label}: Describe failed: {e}"); }
    }

    private void LateUpdate()
    {
        Timed.Late();
    }

    private void Update()
    {
        _updateCalls++;
        // The bridge is pumped every frame before anything else, even with AutoTimeline off, so
        // none of the early returns below can starve it.
        GameBridge.Pump();
        GameBridge.PumpConnectNotice(Time.realtimeSinceStartup);
        // Sandbox: standalone Page tests, no world, mask or save touched. Runs once,
        // a few frames after the game (and therefore Il2CppInterop) is up.
        if (!s_sandboxRun && Time.frameCount >= 10)
        {
            // The flag is set before Run, so a sandbox that throws is logged once and never run
            // again.
            s_sandboxRun = true;
            try { PageSandbox.Run(); }
            catch (Exception e) { Plugin.Logger?.LogError($"PageSandbox threw: {e}"); }
        }
        // Unscaled time, so a zero timeScale does not stall the heartbeats or the timeline delays.
        float now = Time.unscaledTime;
        if (_startedAt < 0f) { _startedAt = now; Trace("first Update on the main thread"); }
        // Heartbeats: timestamped markers from the main thread.
        if (_heartbeats < HeartbeatAtSeconds.Length && now - _startedAt >= HeartbeatAtSeconds[_heartbeats])
        {
            // At most one heartbeat fires per frame. If the first frame past 10 s is also past 60
            // s, the second heartbeat follows on the next frame.
            _heartbeats++;
            Trace($"heartbeat {_heartbeats}/{HeartbeatAtSeconds.Length} starts={_startCalls} updates={_updateCalls}");
        }
        if (!AutoTimeline) return;
        // Each step owns its own guard and its own due time.
        if (EnableHudNotice) TryShowHudNotice(now);
        TrySpawnPopup(now);
        TryRunDustAction(now);
    }

    // Step 1: the HUD notice. Owns the s_noticeAttempted guard and the HUD lookup.
    private void TryShowHudNotice(float now)
    {
        // The HUD lookup waits until Start has run on this component.
        if (_startCalls == 0) return;
        if (_finished || s_noticeAttempted) return;
        if (now < _nextCheck) return;
        // The next check is scheduled before the give-up test, so every exit from this method
        // waits the 2 s interval.
        _nextCheck = now + RetryIntervalSeconds;

        // Measured from the first Update, so 1800 s is about 900 checks at the 2 s interval.
        if (now - _startedAt > GiveUpAfterSeconds)
        {
            Finish($"gave up: no HUD with a notice was found within {GiveUpAfterSeconds} s");
            return;
        }

        MoonPlayerHud hud;
        MoonHudNotice notice;
        try
        {
            hud = UnityEngine.Object.FindFirstObjectByType<MoonPlayerHud>();
            // A missing HUD or notice counts as a miss, never toward MaxFailures.
            if (hud == null) { LogMiss("MoonPlayerHud not found yet (main menu or loading)"); return; }
            notice = hud.notice;
            if (notice == null) { LogMiss("MoonPlayerHud found but its notice is not ready yet"); return; }
        }
        catch (Exception e)
        {
            // These are lookup/interop failures, so a handful is worth retrying;
            // after a few the timeline stops quietly instead of looping on errors.
            _failures++;
            Plugin.Logger?.LogError($"HUD lookup failed ({_failures}/{MaxFailures}): {e}");
            if (_failures >= MaxFailures) Finish("stopped after repeated lookup errors");
            return;
        }

        // Both are set before Show, so a throwing Show is not retried and does not block the
        // popup, which is still due 5 s later.
        s_noticeAttempted = true;
        _popupAt = now + PopupDelayAfterNotice;
        try
        {
            Trace($"HUD found (hud=\"{hud.gameObject.name}\"); calling MoonHudNotice.Show(\"{NoticeText}\", {NoticeSeconds}f). Showing before={notice.Showing}");
            notice.Show(NoticeText, NoticeSeconds);
            Finish($"Show returned normally; Showing after={notice.Showing}");
        }
        catch (Exception e)
        {
            Plugin.Logger?.LogError($"MoonHudNotice.Show threw: {e}");
            Finish($"Show failed with {e.GetType().Name} (not retried)");
        }
    }

    // Step 2: the money popup, in front of the player. Owns s_popupAttempted
    // and its own due time.
    private void TrySpawnPopup(float now)
    {
        // Nothing happens until the notice step sets _popupAt. With EnableHudNotice off, the popup
        // and dust steps never run.
        if (s_popupAttempted || _popupAt < 0f || now < _popupAt) return;
        // The give-up test comes before the 1 s throttle. It still schedules the dust step, so a
        // missing camera does not hold step 3 back.
        if (now - _popupAt > PopupGiveUpSeconds)
        {
            s_popupAttempted = true;
            _dustAt = now + DustDelayAfterPopup;
            Trace($"popup skipped: Camera.main did not become available within {PopupGiveUpSeconds} s");
            return;
        }
        if (now < _nextPopupCheck) return;
        _nextPopupCheck = now + 1f;

        try
        {
            Camera cam = Camera.main;
            // This returns before the guard is set, so the popup retries once a second until the
            // give-up window runs out.
            if (cam == null) return;  // not up yet; try again next pass
            s_popupAttempted = true;
            _dustAt = now + DustDelayAfterPopup;

            // For example, a camera at (0,1,0) looking along +z gives pos (0,1,3).
            Transform t = cam.transform;
            Vector3 origin = t.position;
            Vector3 forward = t.forward;
            // PopupDistance metres along the camera's gaze direction.
            Vector3 pos = new Vector3(
                origin.x + forward.x * PopupDistance,
                origin.y + forward.y * PopupDistance,
                origin.z + forward.z * PopupDistance);

            Trace($"calling MoonMoneyPopup.Spawn(pos=({pos.x:F1},{pos.y:F1},{pos.z:F1}), up, \"{PopupText}\", money-style={PopupStyleMoney}) in front of Camera.main \"{cam.gameObject.name}\"");
            MoonMoneyPopup popup = MoonMoneyPopup.Spawn(pos, Vector3.up, PopupText, PopupStyleMoney);
            // Proof that the spawn call returned, not of a render.
            Trace($"MoonMoneyPopup.Spawn returned {(popup == null ? "null" : $"a popup on \"{popup.gameObject.name}\" (it fades and destroys itself)")}");
        }
        catch (Exception e)
        {
            Plugin.Logger?.LogError($"MoonMoneyPopup.Spawn path threw (not retried): {e}");
        }
    }

    // Step 3: clean the dust patch ahead of the camera, probe it before and after,
    // then say so in a notice. Owns s_dustAttempted and its own due time.
    private void TryRunDustAction(float now)
    {
        if (s_dustAttempted || _dustAt < 0f || now < _dustAt) return;
        // Set first, so there is one attempt per process whatever the probes or the action do.
        s_dustAttempted = true;
        FootprintProbe.Capture before = null;
        MoonWorld w;
        Vector3 c;
        string why;

        if (GameActions.TryGetPatchTarget(DustDistance, out w, out c, out why))
        {
            try
            {
                before = FootprintProbe.Take(w, c, GameActions.PatchWidthMetres);
            }
            catch (Exception e) { Plugin.Logger?.LogError($"DustProbe before failed: {e}"); }
        }
        else Trace($"DustProbe skipped: {why}");

        // If the action throws, the step ends with no after probe and no feedback notice.
        ActionResult r;
        try
        {
            Trace($"action dust.clean_patch: executing (patch {DustDistance} m ahead of Camera.main)");
            r = GameActions.CleanDustPatchAhead(DustDistance);
        }
        catch (Exception e) { Plugin.Logger?.LogError($"action dust.clean_patch threw: {e}"); return; }

        Trace($"action {r.Id}: executed={r.Executed} changed={r.Changed} | {r.Message}");

        // The after probe runs only when a before snapshot exists, so LogComparison always gets a
        // pair taken with the same world and centre.
        if (before != null)
        {
            try
            {
                var after = FootprintProbe.TakeAgain(w, before);
                Trace("footprint: " + FootprintProbe.Report(w, before, after, r.Changed));
            }
            catch (Exception e) { Plugin.Logger?.LogError($"DustProbe after failed: {e}"); }
        }

        string msg = r.Executed
            ? (r.Changed > 0 ? $"ZenraNo: dust patch cleaned ({r.Changed} cells)" : "ZenraNo: dust patch - nothing to clean here")
            : $"ZenraNo: dust action skipped - {r.Message}";
        string status;
        // Notice text is cut to its first 90 characters.
        bool shown = Presentation.TryNotice(msg.Length > 90 ? msg.Substring(0, 90) : msg, 5f, out status);
        Trace($"feedback notice: {(shown ? "shown" : $"not shown ({status})")}");
    }

    private void LogMiss(string message)
    {
        // Never reset. With the 2 s interval and N=15, the log shows checks 1, 15, 30 and so on,
        // about every 30 s.
        _misses++;
        // First miss plus every Nth miss: proves the loop is alive without flooding the log.
        if (_misses == 1 || _misses % LogEveryNthMiss == 0)
            Trace(message + $" (check {_misses})");
    }

    private void Finish(string result)
    {
        // Only the notice step reads _finished; the popup and dust steps keep their own guards.
        _finished = true;
        // Logged through Trace, so it carries the frame/t stamp.
        Trace("done: " + result);
    }
}
