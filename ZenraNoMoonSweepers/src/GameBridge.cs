/*
 * Connects the game to an external ZenraNo process through one static bridge client, which it
 * finds through a discovery file under local application data, and runs every action that process
 * sends on the Unity main thread. Start builds the options and command policy and launches the
 * client, and Stop detaches it. Pump runs once per frame: it ticks the timed effects and
 * long-running jobs, answers deferred results, pushes the effect-state stream, and then hands up
 * to 16 queued commands to Execute. Execute switches on the action id, calls the matching game
 * helper and reports the outcome with the elapsed milliseconds. Vehicle actions and the sector,
 * area, fill and dust jobs answer on a later frame instead.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Diagnostics;
using ZenraNo.MoonSweepers.Bridge;
using MoonCleaners;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ZenraNo.MoonSweepers;

/// <summary>
/// The Moon Sweepers game adapter: bridge lifecycle + action executor.
///
/// Lifecycle discipline (same reasons as every ZenraNo game adapter):
///   * Deferred init — started lazily from Update, never from Awake (MonoBehaviours
///     live across menu/meadow/gameplay; Awake ordering is not safe for service setup).
///   * The client and its worker thread NEVER touch Unity objects. They move JSON text
///     and queued commands; this file (main thread, Update) is the only place that drains
///     them and calls the game.
///   * Scene-change and plugin-unload reset central state (Stop).
///   * Every command executes inside a guard: violations answer a clean refusal but never
///     take the game down.
/// </summary>
internal static class GameBridge
{
    /// <summary>
    /// Null before Start succeeds, after a failed Start and after Stop. Each method copies it into
    /// a local first, so one read decides the rest of that call.
    /// </summary>
    private static BridgeClient? _client;
    /// <summary>
    /// Set on the first Start call and never cleared in this class, so only the first call does any
    /// work, even after Stop.
    /// </summary>
    private static bool _started;
    /// <summary>
    /// Counts commands whose Execute returned without throwing. Refusals, unknown actions and jobs
    /// that answer later all count at dispatch. It is only read for the Stop log line.
    /// </summary>
    private static long _executed;
    /// <summary>
    /// Realtime seconds before which PumpConnectNotice will not try again. Each attempt moves it
    /// one second ahead, so while the HUD is missing it is polled at most once per second.
    /// </summary>
    private static float _nextNoticeTry;

    /// <summary>
    /// Recomputed on each access. Start passes it to the client and also writes it to the log so
    /// the path can be checked.
    /// </summary>
    internal static string DiscoveryFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ZenraNo", "games-dev", "moon-sweepers", "bridge.json");

    /// <summary>
    /// Reports Stopped whenever no client exists, so callers never need a null check.
    /// </summary>
    internal static BridgeState State => _client?.State ?? BridgeState.Stopped;

    internal static void Start()
    {
        if (_started) return;
        _started = true;

        try
        {
            // Read in its own try so that a failure only leaves the build empty, giving "Unity "
            // alone, and does not abort the bridge start.
            string gameBuild = "";
            try { gameBuild = Application.version ?? ""; } catch { }

            BridgeOptions options = new BridgeOptions
            {
                DiscoveryFile = DiscoveryFile,
                PluginVersion = Plugin.PluginVersion,
                GameBuild = "Unity " + gameBuild,
                Capabilities = ActionCatalog.Ids()
            };

            // The clock is passed as a delegate, so the policy reads the time on whichever thread
            // calls it. TickCount64 is a 64-bit millisecond count and does not wrap after about
            // 24.9 days the way TickCount does.
            CommandPolicy policy = new CommandPolicy(ActionCatalog.Specs(), () => Environment.TickCount64, 200, 200d);
            // The log callback may run on the client's worker thread. It maps "Error" and
            // "Warning" to their levels and logs every other level string as info.
            _client = new BridgeClient(options, policy, (level, msg) =>
            {
                // Thread-safe: only BepInEx's ILogSource write path, no game calls.
                BepInEx.Logging.ManualLogSource? log = Plugin.Logger;
                if (log is null) return;
                switch (level)
                {
                    case "Error": log.LogError(msg); break;
                    case "Warning": log.LogWarning(msg); break;
                    default: log.LogInfo(msg); break;
                }
            }, null);
            // Started only after the field is assigned. If Start throws, the catch below clears
            // the field again.
            _client.Start();
            Plugin.Logger?.LogInfo("GameBridge started; looking for ZenraNo via " + DiscoveryFile);
        }
        catch (Exception e)
        {
            // MUST never fail the plugin: log and run without the bridge.
            Plugin.Logger?.LogError("GameBridge could not start (the plugin keeps working without it): " + e);
            // Dropping the half-built client makes State report Stopped and turns Pump into a
            // no-op for the rest of the run.
            _client = null;
        }
    }

    internal static void Stop()
    {
        // The field is cleared before client.Stop is called, so Pump sees no client even if Stop
        // throws. The counters are read after Stop, so they include everything the client handled.
        BridgeClient? client = _client;
        _client = null;
        if (client == null) return;
        try
        {
            client.Stop();
            Plugin.Logger?.LogInfo("GameBridge stopped (executed " + _executed + " commands, received "
                                   + client.Received + ", rejected " + client.Rejected + ")");
        }
        catch (Exception e) { Plugin.Logger?.LogWarning("GameBridge stop: " + e.GetType().Name); }
    }

    /// <summary>Show the HUD "ZenraNo connected" notice once per session, as soon
    /// as the bridge is ready and the game HUD exists. (Unity main thread only.)</summary>
    private static long _noticedSession = -1;

    /// <summary>
    /// Shows the notice only when the client is Ready, its session number differs from the last one
    /// noticed, and the one-second retry gap has passed. For example, once session 3 has been
    /// noticed, nothing happens until a reconnect makes Sessions 4. A failed TryNotice, such as
    /// when no HUD exists yet, leaves _noticedSession unchanged, so the notice is retried a second
    /// later.
    /// </summary>
    internal static void PumpConnectNotice(float now)
    {
        BridgeClient? client = _client;
        if (client is null || client.State != BridgeState.Ready || client.Sessions == _noticedSession || now < _nextNoticeTry)
            return;
        _nextNoticeTry = now + 1f;
        if (Presentation.TryNotice("ZenraNo connected", 4f, out _))
        {
            _noticedSession = client.Sessions;
            Plugin.Logger?.LogInfo("HUD: ZenraNo connected (session " + client.Sessions + ")");
        }
    }

    /// <summary>Effects whose read-back shows only later (driver RPC, mailbox):
    /// re-async in HERE against the fresh local value and report Changed after.
    /// Unity main thread only; finished entries leave the queue.</summary>
    private sealed class Deferred
    {
        /// <summary>
        /// The command id that this entry answers once its Eval has run.
        /// </summary>
        internal string? Id;
        /// <summary>
        /// The handler's first reply. DrainDeferred puts it before the evaluated line, as in "reply
        /// -&gt; OK ...".
        /// </summary>
        internal string? Text;
        /// <summary>
        /// Value of realtimeSinceStartup at or after which the entry is evaluated.
        /// </summary>
        internal float Due;
        /// <summary>
        /// Produces the final result line. A line starting with "OK" counts as success.
        /// </summary>
        internal Func<string>? Eval;
        /// <summary>
        /// Stopwatch timestamp taken when the command was dequeued, so the reported duration
        /// includes the wait.
        /// </summary>
        internal long T0;
    }
    /// <summary>
    /// Only Execute adds entries and only DrainDeferred removes them, and both run on the main
    /// thread inside Pump.
    /// </summary>
    private static readonly List<Deferred> _deferred = new List<Deferred>();

    /// <summary>
    /// Walks the list backwards so that RemoveAt does not shift entries not yet visited. An entry
    /// is removed before its Eval runs, so an Eval that throws still leaves the queue and is
    /// answered as "FAIL type: message". Example: reply "tipped" with Eval "OK pitch 80" sends
    /// "tipped -&gt; OK pitch 80" as success, with the time elapsed since T0.
    /// </summary>
    private static void DrainDeferred(BridgeClient client)
    {
        if (_deferred.Count == 0) return;
        float now = UnityEngine.Time.realtimeSinceStartup;
        for (int i = _deferred.Count - 1; i >= 0; i--)
        {
            Deferred d = _deferred[i];
            if (now < d.Due) continue;
            _deferred.RemoveAt(i);
            string line;
            try
            {
                // Execute adds an entry only when eval is not null, so Eval is set here.
                line = d.Eval!();
            }
            catch (Exception e)
            {
                line = "FAIL " + e.GetType().Name + ": " + e.Message;
            }
            bool ok = line.StartsWith("OK");
            Plugin.Logger?.LogInfo("deferred " + d.Id + ": " + line);
            // The same success flag fills both flag arguments. The changed count is always 0.
            client.SendResult(d.Id!, ok, ok, d.Text + " -> " + line, 0, Ms(d.T0));
        }
    }

    /// <summary>
    /// The session number that last received an effect frame. -1 forces a fresh frame on the next
    /// Ready pump.
    /// </summary>
    private static long _fxSession = -1;
    /// <summary>
    /// Sequence number of the effect frames. It is pre-incremented, so the first frame carries 1.
    /// </summary>
    private static long _fxSeq;
    /// <summary>
    /// Realtime seconds at which the next heartbeat frame is due. It is reset to 10 seconds ahead
    /// on every frame sent.
    /// </summary>
    private static float _fxNextBeat;

    /// <summary>Push timed effects as a state-change stream (main thread): an
    /// immediate frame on every ZenraNo session (re)connect and on any change,
    /// else a low-rate shrinking-remainder heartbeat so the overlay survives a
    /// lost frame. Empty is sent too, so the overlay clears on expiry/restore.</summary>
    private static void PumpStreams(BridgeClient client)
    {
        // Runs before the Ready check, so the progress snapshot is ticked whatever state the
        // client is in.
        MoonProgress.Tick(client); // 2s state snapshot (changes only)
        if (client.State != BridgeState.Ready)
        {
            _fxSession = -1; // re-announce after an ZenraNo session change
            return;
        }
        float now = UnityEngine.Time.realtimeSinceStartup;
        bool fresh = client.Sessions != _fxSession;
        // A frame is sent when the effects changed, when the session is new, or when effects are
        // active and the heartbeat is due. Example: with no change, 2 effects running and 10
        // seconds since the last frame, a frame goes out. With no effects it waits for a change.
        // An empty snapshot therefore goes out only through Dirty or a new session, never through
        // the heartbeat.
        if (!Timed.Dirty && !fresh && (Timed.Count == 0 || now < _fxNextBeat)) return;
        Timed.Dirty = false;
        _fxSession = client.Sessions;
        _fxNextBeat = now + 10f;
        // The frame carries the sequence number, the wall-clock Unix milliseconds and the current
        // effect snapshot.
        client.SendLatest(false, Protocol.Fx(++_fxSeq,
            DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), Timed.Snapshot()));
    }

    /// <summary>Called from the MonoBehaviour Update on the main thread: drain queued
    /// commands, execute against the game, report the real outcome.</summary>
    internal static void Pump()
    {
        // Ticked before the client check, so timed effects still expire and restore while the
        // bridge is absent or has failed to start.
        Timed.Tick();
        BridgeClient? client = _client;
        if (client == null) return;
        // The deferred results, streams and job ticks all run before any new command is dequeued.
        // A job started by Execute in this frame therefore gets its first Tick on the next Pump.
        DrainDeferred(client);
        PumpStreams(client);
        Recount.Tick();
        AreaClean.Tick(client);
        SectorFill.Tick(client);
        Sector.Tick(client);
        MapDiag.Tick();
        DustAdd.Tick(client);
        DustBurst.Tick(client);
        // At most 16 commands run per frame. The rest stay queued for the following frames, and
        // the loop returns as soon as the queue is empty.
        const int MaxCommandsPerFrame = 16;
        for (int i = 0; i < MaxCommandsPerFrame; i++)
        {
            if (!client.TryDequeueCommand(out AcceptedCommand cmd)) return;
            // Taken before Execute, so every reported duration includes the handler's work, and
            // deferred or job answers measure from this same point.
            long t0 = Stopwatch.GetTimestamp();
            try
            {
                Execute(client, cmd, t0);
                _executed++;
            }
            catch (Exception e)
            {
                // A handler that escapes its own guards still must not leak back: answer a
                // clean error (connection stays alive) and keep the game running.
                Plugin.Logger?.LogError("command " + cmd.Spec.Id + " threw: " + e);
                // The answer reports the command as not executed with a changed count of 0, and
                // the loop carries on with the next command.
                client.SendResult(cmd.Id, false, false, "exception: " + e.GetType().Name + ": " + e.Message, 0, Ms(t0));
            }
        }
    }

    /// <summary>
    /// Multiplying before dividing keeps sub-second precision, and integer division truncates.
    /// Example: with Frequency 10,000,000 and a difference of 25,000,000 ticks, the result is 2500
    /// ms.
    /// </summary>
    private static long Ms(long t0)
        => (Stopwatch.GetTimestamp() - t0) * 1000L / Stopwatch.Frequency;

    /// <summary>
    /// Every case either answers at once through SendResult or SendError, or hands the command id
    /// to something that answers later. Parameters are unboxed by exact type: numbers as double and
    /// then narrowed, text as string, flags as bool. A value of another type throws
    /// InvalidCastException, which Pump's catch answers.
    /// </summary>
    private static void Execute(BridgeClient client, AcceptedCommand cmd, long t0)
    {
        Plugin.Logger?.LogInfo("command " + cmd.Id + " " + cmd.Spec.Id + " (risk " + cmd.Spec.Risk + ")");
        switch (cmd.Spec.Id)
        {
            case "diag.state":
                client.SendResult(cmd.Id, true, true, StateText(), 0, Ms(t0));
                return;

            case "diag.notice":  // bridge-infrastructure: HUD notice in the game
            {
                // The text parameter is cast here and again for the log line.
                bool ok = Presentation.TryNotice((string)cmd.Params["text"], 4f, out string detail);
                Plugin.Logger?.LogInfo("HUD notice \"" + (string)cmd.Params["text"] + "\": " + ok + " (" + detail + ")");
                client.SendResult(cmd.Id, ok, ok, ok ? "notice shown" : "notice not shown: " + detail, 0, Ms(t0));
                return;
            }

            case "diag.popup":  // bridge-infrastructure playground card
            {
                string text = (string)cmd.Params["text"];
                Plugin.Logger?.LogInfo("popup text: " + text);
                bool ok = Presentation.TryPopup(text, out string detail);
                Plugin.Logger?.LogInfo("popup result: " + ok + " (" + detail + ")");
                client.SendResult(cmd.Id, ok, ok, ok ? "popup spawned" : "popup not spawned: " + detail, 0, Ms(t0));
                return;
            }

            case "diag.dust":  // bridge-infrastructure: dust meter read
            {
                bool ok = DustMeter.TryRead(out string line);
                Plugin.Logger?.LogInfo("DustMeter: " + line);
                client.SendResult(cmd.Id, ok, ok, line, 0, Ms(t0));
                return;
            }

            case "diag.catalog":  // bridge-infrastructure: the store catalogue
            {
                bool ok = CatalogDump.Run(out string line);
                Plugin.Logger?.LogInfo("CatalogDump: " + line);
                client.SendResult(cmd.Id, ok, ok, line, 0, Ms(t0));
                return;
            }

            case "diag.wallet":  // read the wallet's own text fields
            {
                bool ok = Experiments.TryReadWallet(out string line);
                Plugin.Logger?.LogInfo("Wallet: " + line);
                client.SendResult(cmd.Id, ok, ok, line, 0, Ms(t0));
                return;
            }

            case "exp.tax":  // experiment: proportional shop markup (cap explored)
            {
                // Converting a double to decimal throws OverflowException for NaN or values beyond
                // decimal's range. Pump's catch answers that case.
                decimal percent = (decimal)(double)cmd.Params["percent"];
                bool ok = Experiments.TryTax(percent, out bool refused, out string line);
                Plugin.Logger?.LogInfo("ExpTax: " + line);
                // The third flag is false only when the call failed and also reported `refused` as
                // true.
                client.SendResult(cmd.Id, ok, ok || !refused, line, 0, Ms(t0));
                return;
            }

            case "exp.take":  // experiment: a chunk of the player's cash away
            {
                decimal amount = (decimal)(double)cmd.Params["amount"];
                bool ok = Experiments.TryTake(amount, out bool refused, out string line);
                Plugin.Logger?.LogInfo("ExpTake: " + line);
                client.SendResult(cmd.Id, ok, ok || !refused, line, 0, Ms(t0));
                return;
            }

            case "exp.pay":  // experiment: bonus money delivered to the real balance stores
            {
                decimal amount = (decimal)(double)cmd.Params["amount"];
                bool legacy = (bool)cmd.Params["legacy"];
                bool ok = Experiments.TryPay(amount, legacy, out string line);
                Plugin.Logger?.LogInfo("ExpPay: " + line);
                client.SendResult(cmd.Id, ok, ok, line, 0, Ms(t0));
                return;
            }

            case "fx.confetti":
            {
                // The cast to int truncates toward zero, so a count of 7.9 becomes 7.
                bool ok = Experiments.TryConfetti((int)(double)cmd.Params["count"], out string line);
                client.SendResult(cmd.Id, ok, ok, line, 0, Ms(t0));
                return;
            }

            case "fx.banner":
            {
                string title = (string)cmd.Params["title"];
                string subtitle = (string)cmd.Params["subtitle"];
                bool ok = Experiments.TryBanner(title, subtitle, out string line);
                client.SendResult(cmd.Id, ok, ok, line, 0, Ms(t0));
                return;
            }

            case "veh.info":
            {
                bool ok = Vehicles.TryInfo(out string line);
                Plugin.Logger?.LogInfo("Vehicles: " + line);
                client.SendResult(cmd.Id, ok, ok, line, 0, Ms(t0));
                return;
            }

            case "veh.upright":  // reset the vehicle's attitude (knock-over fix)
            case "veh.recall":   // snap a far vehicle back beside the crew
            case "veh.tip":      // knock the spacecraft down (state test aid)
            case "veh.buy":
            {
                // The chained conditional picks the helper by id, and upright is the fallback for
                // the one remaining id. The out variables declared in the first branch are reused
                // by the others.
                bool ok = cmd.Spec.Id == "veh.tip" ? Vehicles.TryTip(out string reply, out Func<string>? eval)
                        : cmd.Spec.Id == "veh.recall" ? Vehicles.TryRecall(out reply, out eval)
                        : cmd.Spec.Id == "veh.buy" ? Vehicles.TryBuy(out reply, out eval)
                        : Vehicles.TryUpright(out reply, out eval);
                Plugin.Logger?.LogInfo(cmd.Spec.Id + ": " + reply);
                // Only a successful call that also returned an eval is answered later. Any other
                // outcome, including success without an eval, is answered at once below as not
                // executed.
                if (ok && eval != null)
                {
                    // Driver RPC: vehicle attitude and transform only show on a
                    // later frame (independent of which vehicle is controlled).
                    _deferred.Add(new Deferred
                    {
                        Id = cmd.Id,
                        Due = UnityEngine.Time.realtimeSinceStartup
                            + (cmd.Spec.Id == "veh.recall" || cmd.Spec.Id == "veh.buy" ? 3.0f
                               : cmd.Spec.Id == "veh.tip" ? 2.4f : 1.6f),
                        Eval = eval,
                        Text = reply!,
                        T0 = t0,
                    });
                    return;
                }
                client.SendResult(cmd.Id, false, false, reply!, 0, Ms(t0));
                return;
            }

            case "tool.next":
            {
                bool ok = Toolbelt.TryNext(out string detail);
                Plugin.Logger?.LogInfo("tool.next: " + detail);
                client.SendResult(cmd.Id, ok, ok, detail, 0, Ms(t0));
                return;
            }

            case "diag.sandbox":  // bridge-infrastructure page-survival probe
            {
                string line = PageSandbox.Run();
                // Success is true only when the line ends with " 0 failed". For example "12
                // passed, 0 failed" succeeds, while "10 passed, 2 failed" does not, and neither
                // does " 10 failed", because a "1" and not a space comes before its "0". The
                // second flag is always true.
                client.SendResult(cmd.Id, line.EndsWith(" 0 failed"), true, "page sandbox: " + line, 0, Ms(t0));
                return;
            }

            case "dust.clean_patch":
            {
                // With probe set, the patch runs synchronously and is answered here. Otherwise
                // DustBurst.Start takes over and DustBurst.Tick answers later.
                if ((bool)cmd.Params["probe"])
                {
                    // Footprint evidence: identity captured BEFORE the exact same
                    // action shape the shipped command uses, probed AFTER.
                    RunDustCleanPatch(client, cmd, t0);
                    return;
                }
                // Chunked async sweep.
                DustBurst.Start(client, cmd, t0);
                return;
            }

            case "bag.sell":  // experiment: instant "sell resources" for what is held
            {
                bool ok = Extras.SellBag(out string line);
                Plugin.Logger?.LogInfo("BagSell: " + line);
                // The second flag is false only when the call failed and its line starts with
                // "REFUSED". Every later case that checks "REFUSED" follows the same rule.
                client.SendResult(cmd.Id, ok, ok || !line.StartsWith("REFUSED"), line, 0, Ms(t0));
                return;
            }

            case "tool.upgrade":
            {
                // Math.Round with no mode rounds halves to even, so a count of 2.5 becomes 2 and
                // 3.5 becomes 4.
                int count = (int)System.Math.Round((double)cmd.Params["count"]);
                bool ok = Extras.UpgradeTools(count, out string line, out int changed);
                Plugin.Logger?.LogInfo("ToolUpgrade: " + line);
                // Notice + state-change FIRST (chat-foundation order): the chat
                // line cannot depend on the bridge staying alive while the
                // purchase is already real and persisted.
                foreach (Extras.UpgradeInfo u in Extras.Done)
                {
                    try
                    {
                        client.SendNotice(Protocol.Notice(u.Id, "tool.upgrade", u.NodeId, u.Title,
                            u.Tool, u.ToolName, u.Before, u.After, u.Max, u.Desc));
                    }
                    catch (Exception e)
                    {
                        Plugin.Logger?.LogWarning("upgrade notice not sent: " + e.Message);
                    }
                }
                // Cleared after sending, so a later upgrade does not send these notices again.
                Extras.Done.Clear();
                // The number of upgraded items is passed as the changed count.
                client.SendResult(cmd.Id, ok, ok || !line.StartsWith("REFUSED"), line, changed, Ms(t0));
                return;
            }

            case "sector.clean":  // phased drifter hunt → clean + complete sector area
            {
                int count = (int)System.Math.Round((double)cmd.Params["count"]);
                // On success no answer is sent here. Sector keeps the command id and t0, and
                // Sector.Tick answers later.
                if (Sector.TryStart(cmd.Id, t0, count, out string line))
                {
                    return;
                }
                client.SendResult(cmd.Id, false, false, line, 0, Ms(t0));
                return;
            }

            case "pl.jail":  // capture + jail + spawn-release, no walking input
            {
                float duration = (float)(double)cmd.Params["duration"];
                bool ok = Jail.Start(duration, out string line);
                Plugin.Logger?.LogInfo("PlJail: " + line);
                client.SendResult(cmd.Id, ok, ok || !line.StartsWith("REFUSED"), line, 0, Ms(t0));
                return;
            }

            case "sector.fill":  // in-sector automation
            {
                // As with sector.clean, a started fill is answered later by SectorFill.Tick. A
                // refusal is answered here.
                if (SectorFill.TryStart(cmd.Id, t0, out string line))
                {
                    return;
                }
                client.SendResult(cmd.Id, false, false, line, 0, Ms(t0));
                return;
            }

            case "exp.adddust":
            {
                // DustAdd.Start receives the client and the command, and DustAdd.Tick answers
                // later.
                DustAdd.Start(client, cmd, t0);
                return;
            }

            case "pl.speed":
            {
                float factor = (float)(double)cmd.Params["factor"];
                float duration = (float)(double)cmd.Params["duration"];
                bool ok = PlayerFx.Speed(factor, duration, out string line);
                Plugin.Logger?.LogInfo("PlSpeed: " + line);
                client.SendResult(cmd.Id, ok, ok || !line.StartsWith("REFUSED"), line, 0, Ms(t0));
                return;
            }

            case "pl.freeze":
            {
                float duration = (float)(double)cmd.Params["duration"];
                bool ok = PlayerFx.Freeze(duration, out string line);
                Plugin.Logger?.LogInfo("PlFreeze: " + line);
                client.SendResult(cmd.Id, ok, ok || !line.StartsWith("REFUSED"), line, 0, Ms(t0));
                return;
            }

            case "pl.jetpack_off":
            {
                float duration = (float)(double)cmd.Params["duration"];
                bool ok = PlayerFx.JetpackOff(duration, out string line);
                Plugin.Logger?.LogInfo("PlJetpackOff: " + line);
                client.SendResult(cmd.Id, ok, ok || !line.StartsWith("REFUSED"), line, 0, Ms(t0));
                return;
            }

            case "pl.jetpack_inf":
            {
                float duration = (float)(double)cmd.Params["duration"];
                bool ok = PlayerFx.InfiniteJetpack(duration, out string line);
                Plugin.Logger?.LogInfo("PlJetpackInf: " + line);
                client.SendResult(cmd.Id, ok, ok || !line.StartsWith("REFUSED"), line, 0, Ms(t0));
                return;
            }

            case "pl.lights_off":
            {
                float duration = (float)(double)cmd.Params["duration"];
                bool ok = WorldFx.LightsOff(duration, out string line);
                Plugin.Logger?.LogInfo("PlLightsOff: " + line);
                client.SendResult(cmd.Id, ok, ok || !line.StartsWith("REFUSED"), line, 0, Ms(t0));
                return;
            }

            case "pl.reverse":
            {
                float duration = (float)(double)cmd.Params["duration"];
                bool ok = WorldFx.ReverseControls(duration, out string line);
                Plugin.Logger?.LogInfo("PlReverse: " + line);
                client.SendResult(cmd.Id, ok, ok || !line.StartsWith("REFUSED"), line, 0, Ms(t0));
                return;
            }

            case "pl.superjump":
            {
                float factor = (float)(double)cmd.Params["factor"];
                float duration = (float)(double)cmd.Params["duration"];
                bool ok = WorldFx.SuperJump(factor, duration, out string line);
                Plugin.Logger?.LogInfo("PlSuperJump: " + line);
                client.SendResult(cmd.Id, ok, ok || !line.StartsWith("REFUSED"), line, 0, Ms(t0));
                return;
            }

            case "pl.tobase":
            {
                bool ok = WorldFx.ToBase(out string line);
                Plugin.Logger?.LogInfo("PlToBase: " + line);
                client.SendResult(cmd.Id, ok, ok || !line.StartsWith("REFUSED"), line, 0, Ms(t0));
                return;
            }

            case "pl.zerog":
            {
                float duration = (float)(double)cmd.Params["duration"];
                bool ok = WorldFx.ZeroG(duration, out string line);
                Plugin.Logger?.LogInfo("PlZeroG: " + line);
                client.SendResult(cmd.Id, ok, ok || !line.StartsWith("REFUSED"), line, 0, Ms(t0));
                return;
            }

            case "time.scale":
            {
                float factor = (float)(double)cmd.Params["factor"];
                float duration = (float)(double)cmd.Params["duration"];
                bool ok = PlayerFx.TimeScale(factor, duration, out string line);
                Plugin.Logger?.LogInfo("TimeScale: " + line);
                client.SendResult(cmd.Id, ok, ok || !line.StartsWith("REFUSED"), line, 0, Ms(t0));
                return;
            }

            case "tool.width":
            {
                float factor = (float)(double)cmd.Params["factor"];
                float duration = (float)(double)cmd.Params["duration"];
                bool ok = WorldFx.ToolWidth(factor, duration, out string line);
                Plugin.Logger?.LogInfo("ToolWidth: " + line);
                client.SendResult(cmd.Id, ok, ok || !line.StartsWith("REFUSED"), line, 0, Ms(t0));
                return;
            }

            case "bag.capacity":
            {
                float factor = (float)(double)cmd.Params["factor"];
                float duration = (float)(double)cmd.Params["duration"];
                bool ok = WorldFx.BagCapacity(factor, duration, out string line);
                Plugin.Logger?.LogInfo("BagCapacity: " + line);
                client.SendResult(cmd.Id, ok, ok || !line.StartsWith("REFUSED"), line, 0, Ms(t0));
                return;
            }

            case "veh.speed":
            {
                float factor = (float)(double)cmd.Params["factor"];
                float duration = (float)(double)cmd.Params["duration"];
                bool ok = WorldFx.VehicleSpeed(factor, duration, out string line);
                Plugin.Logger?.LogInfo("VehSpeed: " + line);
                client.SendResult(cmd.Id, ok, ok || !line.StartsWith("REFUSED"), line, 0, Ms(t0));
                return;
            }

            case "veh.empty":
            {
                bool ok = WorldFx.EmptyHopper(out string line);
                Plugin.Logger?.LogInfo("VehEmpty: " + line);
                client.SendResult(cmd.Id, ok, ok || !line.StartsWith("REFUSED"), line, 0, Ms(t0));
                return;
            }

            case "world.night":
            {
                float duration = (float)(double)cmd.Params["duration"];
                bool ok = WorldFx.Night(duration, out string line);
                Plugin.Logger?.LogInfo("WorldNight: " + line);
                client.SendResult(cmd.Id, ok, ok || !line.StartsWith("REFUSED"), line, 0, Ms(t0));
                return;
            }

            case "world.noon":
            {
                float duration = (float)(double)cmd.Params["duration"];
                bool ok = WorldFx.Noon(duration, out string line);
                Plugin.Logger?.LogInfo("WorldNoon: " + line);
                client.SendResult(cmd.Id, ok, ok || !line.StartsWith("REFUSED"), line, 0, Ms(t0));
                return;
            }

            case "world.quake":
            {
                float factor = (float)(double)cmd.Params["factor"];
                float duration = (float)(double)cmd.Params["duration"];
                bool ok = WorldFx.Quake(factor, duration, out string line);
                Plugin.Logger?.LogInfo("WorldQuake: " + line);
                client.SendResult(cmd.Id, ok, ok || !line.StartsWith("REFUSED"), line, 0, Ms(t0));
                return;
            }

            case "world.robots":
            {
                float duration = (float)(double)cmd.Params["duration"];
                bool ok = WorldFx.RobotStrike(duration, out string line);
                Plugin.Logger?.LogInfo("WorldRobots: " + line);
                client.SendResult(cmd.Id, ok, ok || !line.StartsWith("REFUSED"), line, 0, Ms(t0));
                return;
            }

            case "scr.fisheye":
            {
                float factor = (float)(double)cmd.Params["factor"];
                float duration = (float)(double)cmd.Params["duration"];
                bool ok = WorldFx.Fisheye(factor, duration, out string line);
                Plugin.Logger?.LogInfo("ScrFisheye: " + line);
                client.SendResult(cmd.Id, ok, ok || !line.StartsWith("REFUSED"), line, 0, Ms(t0));
                return;
            }

            case "scr.tunnel":
            {
                float factor = (float)(double)cmd.Params["factor"];
                float duration = (float)(double)cmd.Params["duration"];
                bool ok = WorldFx.Tunnel(factor, duration, out string line);
                Plugin.Logger?.LogInfo("ScrTunnel: " + line);
                client.SendResult(cmd.Id, ok, ok || !line.StartsWith("REFUSED"), line, 0, Ms(t0));
                return;
            }

            case "scr.film":
            {
                float factor = (float)(double)cmd.Params["factor"];
                float duration = (float)(double)cmd.Params["duration"];
                bool ok = WorldFx.OldFilm(factor, duration, out string line);
                Plugin.Logger?.LogInfo("ScrFilm: " + line);
                client.SendResult(cmd.Id, ok, ok || !line.StartsWith("REFUSED"), line, 0, Ms(t0));
                return;
            }

            case "scr.disco":
            {
                float factor = (float)(double)cmd.Params["factor"];
                float duration = (float)(double)cmd.Params["duration"];
                bool ok = WorldFx.Disco(factor, duration, out string line);
                Plugin.Logger?.LogInfo("ScrDisco: " + line);
                client.SendResult(cmd.Id, ok, ok || !line.StartsWith("REFUSED"), line, 0, Ms(t0));
                return;
            }

            case "scr.blackout":
            {
                float duration = (float)(double)cmd.Params["duration"];
                bool ok = WorldFx.Blackout(duration, out string line);
                Plugin.Logger?.LogInfo("ScrBlackout: " + line);
                client.SendResult(cmd.Id, ok, ok || !line.StartsWith("REFUSED"), line, 0, Ms(t0));
                return;
            }

            case "world.storm":
            {
                float factor = (float)(double)cmd.Params["factor"];
                float duration = (float)(double)cmd.Params["duration"];
                bool ok = WorldFx.Storm(factor, duration, out string line);
                Plugin.Logger?.LogInfo("WorldStorm: " + line);
                client.SendResult(cmd.Id, ok, ok || !line.StartsWith("REFUSED"), line, 0, Ms(t0));
                return;
            }

            case "scr.flip":
            {
                float duration = (float)(double)cmd.Params["duration"];
                bool ok = WorldFx.FlipScreen(duration, out string line);
                Plugin.Logger?.LogInfo("ScrFlip: " + line);
                client.SendResult(cmd.Id, ok, ok || !line.StartsWith("REFUSED"), line, 0, Ms(t0));
                return;
            }

            case "fx.active":
                client.SendResult(cmd.Id, true, true, Timed.Describe(), 0, Ms(t0));
                return;

            case "fx.stop":
            {
                // StopAll returns how many effects it restored. Zero still counts as success.
                int n = Timed.StopAll();
                client.SendResult(cmd.Id, true, true, "restored " + n + " timed effect(s)", 0, Ms(t0));
                return;
            }

            case "veh.eject":
            {
                bool ok = PlayerFx.EjectFromVehicle(out string line);
                Plugin.Logger?.LogInfo("VehEject: " + line);
                client.SendResult(cmd.Id, ok, ok || !line.StartsWith("REFUSED"), line, 0, Ms(t0));
                return;
            }

            case "cam.zoom":
            {
                float factor = (float)(double)cmd.Params["factor"];
                float duration = (float)(double)cmd.Params["duration"];
                bool ok = PlayerFx.Zoom(factor, duration, out string line);
                Plugin.Logger?.LogInfo("CamZoom: " + line);
                client.SendResult(cmd.Id, ok, ok || !line.StartsWith("REFUSED"), line, 0, Ms(t0));
                return;
            }

            case "diag.inventory":  // bridge-infrastructure player state read
            {
                bool ok = Inventory.TryRead(out string line);
                Plugin.Logger?.LogInfo("Inventory: " + line);
                client.SendResult(cmd.Id, ok, ok, line, 0, Ms(t0));
                return;
            }

            case "pl.heavy":
            {
                float factor = (float)(double)cmd.Params["factor"];
                float duration = (float)(double)cmd.Params["duration"];
                bool ok = WorldFx.Heavy(factor, duration, out string line);
                Plugin.Logger?.LogInfo("PlHeavy: " + line);
                client.SendResult(cmd.Id, ok, ok || !line.StartsWith("REFUSED"), line, 0, Ms(t0));
                return;
            }

            case "sector.cancel":
            {
                // All three cancels run every time, and the command succeeds if any one of them
                // cancelled something.
                bool cancelled = Sector.Cancel(out string line);
                if (SectorFill.Cancel(out string? fillLine))
                {
                    // Sector's "no sector..." text is dropped once another job reports a cancel.
                    // For example, "no sector job" plus "fill cancelled" gives just "fill
                    // cancelled". After that the line no longer starts with "no sector", so a
                    // third part is appended with "; ". A null fillLine or areaLine concatenates as empty.
                    cancelled = true; line = (line.StartsWith("no sector") ? "" : line + "; ") + fillLine;
                }
                if (AreaClean.Cancel(out string? areaLine))
                {
                    cancelled = true; line = (line.StartsWith("no sector") ? "" : line + "; ") + areaLine;
                }
                client.SendResult(cmd.Id, cancelled, cancelled, line, 0, Ms(t0));
                return;
            }

            case "sector.status":
                client.SendResult(cmd.Id, true, true, Sector.Status(), 0, Ms(t0));
                return;

            case "dust.clean_area":
            {
                float side = (float)(double)cmd.Params["side"];
                // A started area clean is answered later by AreaClean.Tick. Only a refusal is
                // answered here.
                if (AreaClean.TryStart(cmd.Id, t0, side, out string line)) { return; }
                client.SendResult(cmd.Id, false, false, line, 0, Ms(t0));
                return;
            }

            default:
                // Answered as an error rather than a result, so an action with a spec but no case
                // here is reported as "unknown_action".
                client.SendError(cmd.Id, "unknown_action", "no handler for this action");
                return;
        }
    }

    /// <summary>
    /// Dust-patch command with identity probing. The probe wraps only the command;
    /// CleanArea's internals are untouched besides the queue-identity reset.
    /// </summary>
    private static void RunDustCleanPatch(BridgeClient client, AcceptedCommand cmd, long t0)
    {
        // Execute routes here only when probe is true, so the probe read below is true on that
        // path.
        float distance = (float)(double)cmd.Params["distance"];
        bool probe = (bool)cmd.Params["probe"];
        float width = (float)(double)cmd.Params["width"];

        FootprintProbe.Capture? before = null;
        MoonCleaners.MoonWorld? probedWorld = null;
        Vector3 probedPos = default;
        // The target is resolved only for a probe. If resolving fails, before stays null and the
        // patch still runs, just without a footprint report.
        if (probe && GameActions.TryGetPatchTarget(distance, out probedWorld, out probedPos, out _))
        {
            // A failed before-capture is logged and leaves before null, so the command still runs
            // and answers without probe details.
            try { before = FootprintProbe.Take(probedWorld, probedPos, width); }
            catch (Exception e) { Plugin.Logger?.LogError("Footprint before-capture failed: " + e); }
        }

        // Runs whatever the probe outcome, with the same distance and width that the probe used.
        ActionResult r = GameActions.CleanDustPatchAhead(distance, width);

        string probeInfo = "";
        // The after-capture runs only when a before-capture exists and the action reported itself
        // executed, so a comparison has both ends.
        if (probe && before != null && r.Executed)
        {
            try
            {
                FootprintProbe.Capture after = FootprintProbe.TakeAgain(probedWorld!, before);
                probeInfo = " | " + FootprintProbe.Report(probedWorld!, before, after, r.Changed);
            }
            catch (Exception e) { Plugin.Logger?.LogError("Footprint after-capture failed: " + e); }
        }

        // The probe report, when present, is appended after " | ". The action's changed count is
        // passed through.
        client.SendResult(cmd.Id, r.Executed, r.Executed, r.Message + probeInfo, r.Changed, Ms(t0));
    }

    private static string StateText()
    {
        // Every field starts as "?", and each read has its own try, so one failing read only
        // leaves "?" in its own field.
        string inGame = "?", loading = "?", crew = "?", world = "?", camera = "?", hud = "?", scene = "?";
        try { inGame = MoonSession.InGame.ToString(); } catch { }
        try { loading = MoonSession.Loading.ToString(); } catch { }
        try { crew = MoonCrew.Joined.ToString(); } catch { }
        try { world = (UnityEngine.Object.FindFirstObjectByType<MoonWorld>() != null).ToString(); } catch { }
        try { camera = (Camera.main != null).ToString(); } catch { }
        try { hud = (UnityEngine.Object.FindFirstObjectByType<MoonPlayerHud>() != null).ToString(); } catch { }
        try { scene = SceneManager.GetActiveScene().name; } catch { }
        // Example output: "plugin=... scene=Main inGame=True loading=False crewJoined=True
        // world=True camera=True hud=True frame=5321 t=123.4", with t in realtime seconds to one
        // decimal place.
        return "plugin=" + Plugin.PluginVersion + " scene=" + scene + " inGame=" + inGame + " loading=" + loading
               + " crewJoined=" + crew + " world=" + world + " camera=" + camera + " hud=" + hud
               + " frame=" + UnityEngine.Time.frameCount + " t=" + UnityEngine.Time.realtimeSinceStartup.ToString("F1");
    }
}
