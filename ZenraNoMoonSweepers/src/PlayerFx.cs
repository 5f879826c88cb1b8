using System;
using System.Globalization;
using MoonCleaners;
using UnityEngine;

namespace ZenraNo.MoonSweepers
{
    /// <summary>
    /// Player and camera interventions that route through the game's own script members.
    /// Every write re-asserts while the fault is live and restores the captured value on expiry.
    /// </summary>
    internal static class PlayerFx
    {
        /// <summary>
        /// Invariant culture with at most two decimals, so 1.5f logs as "1.5" and 0.333f as "0.33"
        /// whatever the machine's locale.
        /// </summary>
        private static string F(float v) => v.ToString("0.##", CultureInfo.InvariantCulture);

        /// <summary>
        /// Looked up fresh on every call; effects capture the result once so every tick and the
        /// expiry act on the same player.
        /// </summary>
        private static MoonWalker Walker()
            => UnityEngine.Object.FindFirstObjectByType<MoonWalker>();

        /// <summary>Dump the player's movement state, so what the logs are fighting can be seen.</summary>
        internal static string Describe()
        {
            try
            {
                var w = Walker();
                if (w == null) return "no player";
                string held = "NA";
                // The input read has its own fence so a failing action lookup still leaves the
                // rest of the dump; "NA" marks that it could not be read.
                try { held = w.jump != null && w.jump.IsPressed() ? "held" : "up"; }
                catch { }
                return "boosts " + w.BoostsLeft + "/" + w.JetpackBoosts
                    + " boostUntil=" + F(w.boostUntil) + " boostRefill=" + F(w.boostRefill)
                    + " time=" + F(Time.time) + " thrusting=" + w.Thrusting
                    + " speedMul=" + F(w.EquipmentSpeedMultiplier)
                    + " knocked=" + w.Knocked + " jump=" + held
                    + " timeScale=" + F(Time.timeScale);
            }
            catch (Exception ex) { return "state unreadable: " + ex.GetType().Name; }
        }

        /// <summary>
        /// The common refusals. Messages name the reason, so a failed run is obviously a refusal
        /// rather than a silent no-op. <paramref name="needWalker"/> is false for effects that act
        /// on the camera or the world instead of the player.
        /// </summary>
        internal static string Precondition(out MoonWalker walker, bool needWalker)
        {
            walker = null;
            // Loading is checked alongside InGame so a round that is still being set up is refused
            // too.
            if (!MoonSession.InGame || MoonSession.Loading) return "not in a game round";
            // Checked before the player lookup, so co-op refuses even when a player exists.
            if (MoonCrew.Joined)
                return "a co-op crew is joined; a local-only change would desync the crew";
            if (needWalker)
            {
                walker = Walker();
                if (walker == null) return "no player (MoonWalker) in the scene";
            }
            // Null means every check passed; any string is the refusal reason.
            return null;
        }

        /// <summary>
        /// Keep <c>BoostsLeft</c> topped up to the suited jetpack's full allocation for the duration,
        /// so the next flight is charged in full however many boosts were spent. Allowed only with the
        /// jetpack suited: refilling a suit that has none would turn a fault into a reward.
        /// </summary>
        internal static bool InfiniteJetpack(float seconds, out string text)
        {
            var pre = Precondition(out var w, needWalker: true);
            if (pre != null) { text = "REFUSED: " + pre; return false; }
            // A zero or negative allocation means no jetpack; this runs before Timed.Start so
            // nothing is written on refusal.
            if (w.JetpackBoosts <= 0)
            {
                text = "REFUSED: the suit has no jetpack boosts (buy the jetpack first)";
                return false;
            }
            return Timed.Start("pl.jetpack_inf", "infinite jetpack", seconds,
                () => { w.BoostsLeft = w.JetpackBoosts; return null; }, () =>
                {
                    // Keep the charge full and the refill delay cleared while the fault is live.
                    if (w.BoostsLeft < w.JetpackBoosts) w.BoostsLeft = w.JetpackBoosts;
                    // Clearing the refill delay on every tick keeps the game from running its own
                    // recharge countdown.
                    if (w.boostRefill > 0f) w.boostRefill = 0f;
                    // While the button reads held during a flight, keep the boost window open a
                    // little ahead of now.
                    bool held = false;
                    try { held = w.jump != null && w.jump.IsPressed(); } catch { }
                    float now = Time.time;
                    // Extends only when the window would close within 0.3 s, so a longer window is
                    // left alone: now 10 with boostUntil 10.1 becomes 10.3.
                    if (held && w.Thrusting && w.boostUntil < now + 0.3f) w.boostUntil = now + 0.3f;
                },
                () => { if (w.BoostsLeft < w.JetpackBoosts) w.BoostsLeft = w.JetpackBoosts; },
                out text, Describe, null)
                && Note(ref text, Describe());
        }

        /// <summary>
        /// Hold the charge at zero: the jetpack can never arm, whatever the button does. Restores the
        /// captured boosts on expiry (clamped to the suit's allocation, so a loadout changed mid-fault
        /// cannot resurrect a charge the suit no longer has).
        /// </summary>
        internal static bool JetpackOff(float seconds, out string text)
        {
            var pre = Precondition(out var w, needWalker: true);
            if (pre != null) { text = "REFUSED: " + pre; return false; }
            // Captured before the charge is zeroed; expiry restores from this value.
            int had = w.BoostsLeft;
            // On expiry any charge the game gave back meanwhile is kept, otherwise the captured
            // count capped to the current allocation: had 3, suit now 2, charge 0 gives max(0,
            // min(3, 2)) = 2.
            bool ok = Timed.Start("pl.jetpack_off", "jetpack disabled", seconds,
                () => { w.BoostsLeft = 0; return null; },
                () => { if (w.BoostsLeft != 0) w.BoostsLeft = 0; },
                () => { w.BoostsLeft = Math.Max(w.BoostsLeft, Math.Min(had, w.JetpackBoosts)); },
                out text, Describe, null);
            return ok && Note(ref text, "boosts " + had + " -> " + w.BoostsLeft);
        }

        /// <summary>
        /// Scale the player's run speed for the duration through the game's own equipment speed
        /// multiplier. Succeeds only when the written value is confirmed.
        /// </summary>
        internal static bool Speed(float factor, float seconds, out string text)
        {
            var pre = Precondition(out var w, needWalker: true);
            if (pre != null) { text = "REFUSED: " + pre; return false; }
            // The original is captured once and written back as-is on expiry, so the clamp below
            // cannot skew the restored value.
            float orig = w.EquipmentSpeedMultiplier;
            // Scales the current multiplier and clamps to 0.1..6: orig 1.5 with factor 5 gives
            // 7.5, written as 6.
            float target = Mathf.Clamp(orig * factor, 0.1f, 6f);
            // A running effect is only extended and keeps its own target, so that is what the
            // read-back below confirms.
            if (Timed.IsActive("pl.speed")) target = orig;
            bool ok = Timed.Start("pl.speed", "speed x" + F(factor), seconds,
                () => { w.EquipmentSpeedMultiplier = target; return null; },
                () => { if (Mathf.Abs(w.EquipmentSpeedMultiplier - target) > 0.001f) w.EquipmentSpeedMultiplier = target; },
                () => { w.EquipmentSpeedMultiplier = orig; },
                out text, Describe, null);
            // Success needs the read-back within 0.01 of the target; a mismatch still appends the
            // note but returns false.
            return ok && Note(ref text, "EquipmentSpeedMultiplier " + F(orig) + " -> " + F(w.EquipmentSpeedMultiplier)
                + (Mathf.Abs(w.EquipmentSpeedMultiplier - target) < 0.01f ? " (confirmed)" : " (NOT as expected)"))
                && Mathf.Abs(w.EquipmentSpeedMultiplier - target) < 0.01f;
        }

        /// <summary>
        /// Pin the player down with the game's own knock state. The expiry calls Recover(), then
        /// clears the flag if the game left it set, so the player is never left stuck on the ground.
        /// </summary>
        internal static bool Freeze(float seconds, out string text)
        {
            var pre = Precondition(out var w, needWalker: true);
            if (pre != null) { text = "REFUSED: " + pre; return false; }
            // Refused when already knocked, because the expiry would then stand up a player the
            // game knocked itself.
            if (w.Knocked) { text = "REFUSED: the player is already knocked over"; return false; }
            bool ok = Timed.Start("pl.freeze", "freeze", seconds,
                () => { w.Knock();
                        // Knock() is confirmed by reading the flag back; a non-null return marks
                        // the start as failed.
                        return w.Knocked ? null : "Knock() did not knock the player"; },
                null,
                () => { w.Recover();
                        // Recover() runs first so the game's own recovery path is used; forcing
                        // the flag is only the fallback.
                        if (w.Knocked)
                        {
                            Plugin.Logger?.LogWarning("freeze: Recover() left the player knocked; clearing the flag");
                            w.Knocked = false;
                        } },
                out text, Describe, null);
            return ok && Note(ref text, "knocked=" + w.Knocked);
        }

        /// <summary>
        /// Throw the player out of the vehicle they are driving (the game's own Exit path). No
        /// duration: it is an event, not a state. If no owned vehicle is being driven, it refuses.
        /// </summary>
        internal static bool EjectFromVehicle(out string text)
        {
            // Ejecting needs no MoonWalker, so only the round and co-op checks apply.
            var pre = Precondition(out _, needWalker: false);
            if (pre != null) { text = "REFUSED: " + pre; return false; }
            var w = UnityEngine.Object.FindFirstObjectByType<MoonWorld>();
            string pid = MoonCrew.LocalPlayerId;
            if (w == null || string.IsNullOrEmpty(pid)) { text = "REFUSED: no world / player id"; return false; }
            var owned = Vehicles.MyVehicles(w, out int total);
            foreach (var v in owned)
            {
                // Only the first driven vehicle is acted on; the method returns inside the loop.
                if (v.Instance == null || !v.Instance.IsDriven) continue;
                bool ok = v.Instance.Exit();
                text = "Exit() on " + v.Key + " returned " + ok + "; driven now " + v.Instance.IsDriven;
                // Success is judged by the driven state afterwards, not by what Exit() returned.
                return !v.Instance.IsDriven;
            }
            text = "REFUSED: the player is not driving a vehicle (owned " + total + ")";
            return false;
        }

        /// <summary>
        /// Scale the whole game's time. Reverts to 1 on expiry, and refuses while the time scale has
        /// already been changed.
        /// </summary>
        internal static bool TimeScale(float factor, float seconds, out string text)
        {
            var pre = Precondition(out _, needWalker: false);
            if (pre != null) { text = "REFUSED: " + pre; return false; }
            // Refuses unless the scale is 1 within 0.001, so a pause or another change is never
            // captured and then overwritten.
            if (Mathf.Abs(Time.timeScale - 1f) > 0.001f)
            { text = "REFUSED: the game's time scale is " + F(Time.timeScale) + " (paused or already changed)"; return false; }
            // Clamped to 0.2..3: a factor of 10 runs at 3.
            float target = Mathf.Clamp(factor, 0.2f, 3f);
            // On expiry the scale returns to 1 only while it still equals the target, so a pause
            // set meanwhile is left in place.
            return Timed.Start("time.scale", "time x" + F(target), seconds,
                () => { Time.timeScale = target; return null; },
                null,
                () => { if (Mathf.Abs(Time.timeScale - target) < 0.001f) Time.timeScale = 1f; },
                out text, Describe, null)
                && Note(ref text, "Time.timeScale " + F(Time.timeScale));
        }

        /// <summary>Scale the camera's field of view for the duration (the game's own camera).</summary>
        internal static bool Zoom(float factor, float seconds, out string text)
        {
            var pre = Precondition(out _, needWalker: false);
            if (pre != null) { text = "REFUSED: " + pre; return false; }
            var cam = Camera.main;
            if (cam == null) { text = "REFUSED: Camera.main not available"; return false; }
            // Captured before any write; expiry restores this exact value.
            float orig = cam.fieldOfView;
            // The factor is clamped to 0.4..2 and the product again to 15..120 degrees: orig 70
            // with factor 3 gives 70 × 2 = 140, written as 120.
            float target = Mathf.Clamp(factor, 0.4f, 2f);
            return Timed.Start("cam.zoom", "zoom x" + F(target), seconds,
                () => { cam.fieldOfView = Mathf.Clamp(orig * target, 15f, 120f); return null; },
                () => { if (cam != null) cam.fieldOfView = Mathf.Clamp(orig * target, 15f, 120f); },
                () => { if (cam != null) cam.fieldOfView = orig; },
                out text, () => "fov " + (cam != null ? F(cam.fieldOfView) : "NA") + " (orig " + F(orig) + ")", null)
                && Note(ref text, "field of view " + F(orig) + " -> " + F(cam.fieldOfView));
        }

        private static bool Note(ref string text, string more)
        {
            // Always returns true so it can be chained with && after Start without changing the
            // result.
            text = text + "; " + more;
            return true;
        }
    }
}
