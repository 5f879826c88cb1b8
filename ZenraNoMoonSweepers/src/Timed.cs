/*
 * Keeps a list of timed effects, each keyed by a string, and a helper that moves the player's tool
 * selection to the next owned slot. Start either extends an existing entry or calls the caller's
 * begin and adds a new Fx. The host must then call Tick and Late regularly: Tick restores effects
 * that have expired or whose round ended, and runs the others' tick actions. StopAll, Snapshot and
 * Describe work on the same list, and every add or removal sets Dirty. Toolbelt.TryNext finds the
 * current slot in the scene's toolbelt and selects the next owned one after it.
 */
using System;
using System.Collections.Generic;
using static ZenraNo.MoonSweepers.Bridge.Protocol;
using MoonCleaners;

namespace ZenraNo.MoonSweepers {
    internal static class Timed {
        // Generic timed effect runner: one active instance per key; refreshing adds up to a cap. The
        // ending always restores, also when the round changes under the effect or a tick throws.
        private const float MaxStackedSeconds = 600f;

        internal static bool Dirty; // set when an effect is added, extended or removed

        internal static int Count { get { return _list.Count; } }

        /// <summary>
        /// Entries are kept in insertion order, and IsActive and Start find a key by a linear scan.
        /// The loops that remove entries run backwards so that RemoveAt does not skip the next
        /// element.
        /// </summary>
        private static readonly List<Fx> _list = new List<Fx>();

        /// <summary>
        /// Timestamp for log lines, in seconds with one decimal and the invariant culture so that
        /// the format does not depend on the machine's locale.
        /// </summary>
        private static string T() { return UnityEngine.Time.realtimeSinceStartup.ToString("F1", System.Globalization.CultureInfo.InvariantCulture); }
        /// <summary>
        /// Returns an empty string for a null callback. Any exception from the callback becomes a
        /// short note, so a log line is still written even when the extra info fails.
        /// </summary>
        private static string Safe(Func<string> info) { if (info == null) return ""; try { return " | " + info(); } catch (Exception e) { return " | info failed: " + e.GetType().Name; } }

        /// <summary>
        /// True while the timed effect is alive (the key is in the active list).
        /// </summary>
        internal static bool IsActive(string key) {
            foreach (var f in _list) if (f.Key == key) return true;
            return false;
        }

        /// <summary>
        /// A repeat call for a live key only moves Until and keeps the first call's begin, tick,
        /// restore, info and late. Example: with 20 s left, adding 30 gives now+50. An already
        /// expired entry is counted from now. With 590 s left, adding 30 is capped at now+600.
        /// </summary>
        internal static bool Start(string key, string label, float seconds,
                                   Func<string> begin, Action tick, Action restore, out string text,
                                   Func<string> info = null, Action late = null) {
            foreach (var f in _list) {
                if (f.Key == key) {
                    var now = UnityEngine.Time.realtimeSinceStartup;
                    f.Until = Math.Min(Math.Max(f.Until, now) + seconds, now + MaxStackedSeconds);
                    Dirty = true;
                    if (Plugin.Logger != null) Plugin.Logger.LogInfo("timed " + key + ": EXTENDED t=" + T() + " by "
                        + seconds.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " s to " + Math.Max(0f, f.Until - now).ToString("F1", System.Globalization.CultureInfo.InvariantCulture) + " s left");
                    text = label + " is already active: " + seconds.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)
                        + " s were added, " + Math.Max(0f, f.Until - now).ToString("F0", System.Globalization.CultureInfo.InvariantCulture) + " s left; the first settings stay";
                    return true;
                }
            }
            // begin returns null on success; any other string is the refusal reason. It runs
            // before the entry is added, so a refused start leaves nothing that needs restoring.
            var beginError = begin();
            if (beginError != null) { text = "REFUSED: " + beginError; return false; }
            var started = UnityEngine.Time.realtimeSinceStartup;
            Dirty = true;
            // The first progress log is due 5 s after the start.
            _list.Add(new Fx { Key = key, Label = label, Started = started, Until = started + seconds,
                               NextLog = started + 5f, Tick = tick, Restore = restore, Info = info, Late = late });
            if (Plugin.Logger != null) Plugin.Logger.LogInfo("timed " + key + ": START t=" + T() + " for " + seconds.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " s" + Safe(info));
            text = label + " started for " + seconds.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " s (restored by itself)";
            return true;
        }

        /// <summary>
        /// Runs the late tick of every live effect that has one. A late tick that throws ends the effect
        /// and restores it; expired effects are left to the main tick.
        /// </summary>
        internal static void Late() {
            if (_list.Count == 0) return;
            for (int i = _list.Count - 1; i >= 0; i--) {
                var f = _list[i];
                if (f.Late == null) continue;
                if (UnityEngine.Time.realtimeSinceStartup >= f.Until) continue; // expired: the main tick restores it
                try { f.Late(); }
                catch (Exception e) {
                    if (Plugin.Logger != null) Plugin.Logger.LogWarning("timed " + f.Key + ": late tick failed, effect ended: " + e.GetType().Name + ": " + e.Message);
                    // The entry is removed before Restore runs, so the effect is gone even if
                    // Restore throws. That second exception is swallowed.
                    _list.RemoveAt(i);
                    Dirty = true;
                    try { f.Restore?.Invoke(); } catch { }
                }
            }
        }

        internal static void Tick() {
            if (_list.Count == 0) return;
            var now = UnityEngine.Time.realtimeSinceStartup;
            bool inGame;
            // If the session checks throw, this counts as being out of a round, so every effect is
            // restored on this tick.
            try { inGame = MoonSession.InGame && !MoonSession.Loading && !MoonCrew.Joined; } catch { inGame = false; }
            for (int i = _list.Count - 1; i >= 0; i--) {
                var f = _list[i];
                // Leaving the round, loading, or a crew joining ends every effect at once,
                // whatever time it has left.
                if (!inGame || now >= f.Until) {
                    _list.RemoveAt(i);
                    Dirty = true;
                    try {
                        // Restore runs only after removal. If it fails, the warning is logged and
                        // the entry stays removed; it is not retried.
                        f.Restore?.Invoke();
                        if (Plugin.Logger != null) Plugin.Logger.LogInfo("timed " + f.Key + ": RESTORED t=" + T() + " after "
                            + (now - f.Started).ToString("F1", System.Globalization.CultureInfo.InvariantCulture) + " s (" + (inGame ? "expired" : "round ended") + ")" + Safe(f.Info));
                    } catch (Exception e) {
                        if (Plugin.Logger != null) Plugin.Logger.LogWarning("timed " + f.Key + ": restore failed: " + e.GetType().Name + ": " + e.Message);
                    }
                } else {
                    // A throwing tick ends the effect the same way as a throwing late tick.
                    // continue skips the progress log for this entry.
                    try { f.Tick?.Invoke(); }
                    catch (Exception e) {
                        if (Plugin.Logger != null) Plugin.Logger.LogWarning("timed " + f.Key + ": tick failed, effect ended: " + e.GetType().Name + ": " + e.Message);
                        _list.RemoveAt(i);
                        Dirty = true;
                        try { f.Restore?.Invoke(); } catch { }
                        continue;
                    }
                    if (now >= f.NextLog) {
                        // The next log time is taken from now, not from the previous due time, so
                        // the log lines stay about 5 s apart even when frames are slow.
                        f.NextLog = now + 5f;
                        if (Plugin.Logger != null) Plugin.Logger.LogInfo("timed " + f.Key + ": t=" + T() + " left "
                            + (f.Until - now).ToString("F1", System.Globalization.CultureInfo.InvariantCulture) + " s" + Safe(f.Info));
                    }
                }
            }
        }

        // Full stop: every effect is restored at once.
        internal static int StopAll() {
            // The count is taken before the loop. The result therefore includes effects whose
            // Restore failed.
            int n = _list.Count;
            for (int i = _list.Count - 1; i >= 0; i--) {
                var f = _list[i];
                _list.RemoveAt(i);
                Dirty = true;
                try {
                    f.Restore?.Invoke();
                    if (Plugin.Logger != null) Plugin.Logger.LogInfo("timed " + f.Key + ": RESTORED t=" + T() + " (stopped)" + Safe(f.Info));
                } catch (Exception e) {
                    if (Plugin.Logger != null) Plugin.Logger.LogWarning("timed " + f.Key + ": restore failed: " + e.GetType().Name + ": " + e.Message);
                }
            }
            return n;
        }

        internal static List<FxEntry> Snapshot() {
            var list = new List<FxEntry>(_list.Count);
            var now = UnityEngine.Time.realtimeSinceStartup;
            // LeftMs is clamped at zero for entries that have expired but have not yet been ticked
            // away. TotalMs spans Started to Until, so it includes extensions. Example: Started
            // 100, Until 130, now 110 gives LeftMs 20000 and TotalMs 30000.
            foreach (var f in _list) list.Add(new FxEntry { Key = f.Key, LeftMs = (long)Math.Max(0f, (f.Until - now) * 1000f), TotalMs = (long)Math.Max(0f, (f.Until - f.Started) * 1000f) });
            return list;
        }

        internal static string Describe() {
            var sb = new System.Text.StringBuilder();
            if (_list.Count == 0) sb.Append("no timed effect is active");
            else {
                sb.Append("active timed effects:");
                var now = UnityEngine.Time.realtimeSinceStartup;
                foreach (var f in _list) sb.Append(' ').Append(f.Key).Append(" (").Append(Math.Max(0f, f.Until - now).ToString("F0", System.Globalization.CultureInfo.InvariantCulture)).Append(" s left)");
            }
            // The player part is added whether or not any effect is active.
            sb.Append(" | player: ").Append(PlayerFx.Describe());
            return sb.ToString();
        }

        /// <summary>
        /// A mutable record. Start rewrites Until on an extension, and Tick rewrites NextLog.
        /// </summary>
        internal sealed class Fx {
            internal string Key, Label;
            internal float Started, Until, NextLog;
            internal Action Tick, Restore;
            internal Action Late;
            internal Func<string> Info;
        }
    }

    internal static class Toolbelt {
        // The next tool the player owns, measured from the CURRENT slot, cycling round.
        internal static bool TryNext(out string text) {
            try {
                if (!MoonSession.InGame || MoonSession.Loading) { text = "not in a game round"; return false; }
                if (MoonCrew.Joined) { text = "a co-op crew is joined; refused"; return false; }
                var belt = UnityEngine.Object.FindFirstObjectByType<MoonToolbelt>();
                if (belt == null) { text = "no MoonToolbelt in the scene"; return false; }
                int cap = MoonToolbelt.Capacity, from = belt.SelectedIndex;
                int owned = 0;
                // Counts every owned slot, including the current one. The count is used only in
                // the message.
                for (int i = 0; i < cap; i++) if (belt.IsOwned(i)) owned++;
                // Steps run from 1 to cap-1, so the current slot is never chosen again. Example:
                // with cap 4 and from 2, the slots tried are 3, 0 and 1.
                for (int step = 1; step < cap; step++) {
                    int slot = (from + step) % cap;
                    if (!belt.IsOwned(slot)) continue;
                    string fromName = Name(belt, from), toName = Name(belt, slot);
                    bool set = belt.SelectSlot(slot);
                    // Success is judged by reading SelectedIndex back, not by SelectSlot's return
                    // value. The message reports both when they disagree.
                    bool now = belt.SelectedIndex == slot;
                    text = "tool " + fromName + " (slot " + from + ") -> " + toName + " (slot " + slot + "), owned=" + owned + (now ? " (confirmed)" : " (NOT as expected: SelectSlot=" + set + ", SelectedIndex=" + belt.SelectedIndex + ")");
                    return now;
                }
                // Reached when no slot other than the current one is owned, and also when the
                // capacity is 1 or less.
                text = "no other owned tool to switch to (owned=" + owned + ", current slot " + from + ")";
                return false;
            } catch (Exception e) { text = e.GetType().Name + ": " + e.Message; return false; }
        }

        private static string Name(MoonToolbelt belt, int slot) {
            // Gives "empty" for a slot with no tool and "?" if the lookup throws, so building the
            // message cannot fail.
            try { var d = belt.ToolAtSlot(slot); return d != null ? d.displayName : "empty"; }
            catch { return "?"; }
        }
    }
}
