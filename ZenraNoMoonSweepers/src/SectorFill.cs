using System;
using System.Collections.Generic;
using UnityEngine;
using ZenraNo.MoonSweepers.Bridge;
using MoonCleaners;

namespace ZenraNo.MoonSweepers {
    /// <summary>
    /// Holds at most one refill at a time in _job; TryStart builds the whole disc list up front and
    /// Tick then places one disc per call.
    /// </summary>
    internal static class SectorFill {
        // Grid pitch of the big discs around the sector centre.
        private const float Spacing = 6f;
        /// <summary>
        /// Seconds between two discs, measured on the real-time clock; it also sets the job's time
        /// limit in TryStart.
        /// </summary>
        private const float Gap = 0.15f;
        /// <summary>
        /// Applied after sorting, so the farthest big discs and then the fine discs are the ones
        /// dropped.
        /// </summary>
        private const int MaxDiscs = 900;
        // Fine pass: a finer grid for the spots the big discs leave uncovered.
        private const float FineSpacing = 2f;

        /// <summary>
        /// Non-null exactly while a refill runs; Finish clears it before doing anything else.
        /// </summary>
        private static Job _job;

        internal static bool Busy { get { return _job != null; } }

        /// <summary>
        /// A vector whose length is not above 1e-9 (including zero and NaN) comes back unchanged
        /// instead of being divided.
        /// </summary>
        private static Vector3 Norm(Vector3 v) {
            float m = v.magnitude;
            if (!(m > 1e-09f)) return v;
            return v / m;
        }

        /// <summary>
        /// Starts refilling the dust of the sector the player is in, one disc at a time. Only one refill runs
        /// at a time; it is refused while a cleaning job runs, outside a local game round, with a crew joined,
        /// and for a sector that is already complete. The discs lie on a grid around the sector centre and
        /// are kept inside the sector.
        /// </summary>
        internal static bool TryStart(string cmdId, long t0, out string text) {
            try {
                if (_job != null) { text = "busy: a refill is already running; duplicate refused"; return false; }
                if (Sector.Busy || AreaClean.Busy) { text = "busy: a cleaning job is running; refused"; return false; }
                if (!MoonSession.InGame || MoonSession.Loading) { text = "not in a game round"; return false; }
                if (MoonCrew.Joined) { text = "a co-op crew is joined; the local-only change would desync the crew"; return false; }
                var w = UnityEngine.Object.FindFirstObjectByType<MoonWorld>();
                var cam = Camera.main;
                if (w == null || cam == null) { text = "no world / camera"; return false; }
                var regions = w.Regions;
                if (regions == null) { text = "world.Regions is null"; return false; }
                var centre = w.transform.position;
                var dir = cam.transform.position - centre;
                var radial = dir.magnitude;
                // Guards the division below; Find is given a unit direction from the moon centre.
                if (radial <= 1f) { text = "the camera is at the moon centre"; return false; }
                int region = regions.Find(dir / radial);
                if (region < 0 || region >= regions.Count) { text = "the player is not inside a sector (Find returned " + region + ")"; return false; }
                if (w.IsRegionComplete(region)) {
                    text = "REFUSED: sector " + region + " is COMPLETE; a completed sector cannot be refilled (its state is not in the dust pages)";
                    return false;
                }
                var corners = regions.Corners(region);
                if (corners == null || corners.Length < 3) { text = "sector " + region + " has no corner data"; return false; }
                // The tangent basis is taken from the corner directions only; every disc position below is
                // composed through the camera's own direction and radius.
                var sum = Vector3.zero;
                var dirs = new Vector3[corners.Length];
                for (int i = 0; i < corners.Length; i++) {
                    var crRel = corners[i];
                    // A corner that already reads as a unit direction is used untouched; otherwise it is shifted
                    // by the moon centre when that puts it at the camera's radius.
                    Vector3 near;
                    if (crRel.magnitude > 0.5f && crRel.magnitude < 1.5f) near = crRel;
                    else near = Mathf.Abs((crRel - centre).magnitude - radial) < (radial * 0.2f) ? (crRel - centre) : crRel;
                    dirs[i] = Norm(near);
                    sum += dirs[i];
                }
                var centreA = Norm(sum);
                float maxAng = 0f;
                for (int i = 0; i < dirs.Length; i++) maxAng = Mathf.Max(maxAng, Vector3.Angle(centreA, dirs[i]));
                // Arc length from the widest corner angle, e.g. 10° at radius 100 gives 0.1745 *
                // 100 = 17.5 m.
                float radiusM = maxAng * Mathf.Deg2Rad * radial;
                if (radiusM < 3f || radiusM > 60f) { text = "sector " + region + ": the corner geometry looks wrong (circumradius " + radiusM.ToString("F1", System.Globalization.CultureInfo.InvariantCulture) + " m); refused"; return false; }
                // Helper axis is up unless the centre direction is within about 26° of a pole (|y|
                // >= 0.9), where the cross product with up would shrink towards zero.
                var t1 = Norm(Vector3.Cross(centreA, Mathf.Abs(centreA.y) < 0.9f ? Vector3.up : Vector3.right));
                // centreA and t1 are perpendicular unit vectors, so t2 completes an orthonormal
                // tangent basis.
                var t2 = Norm(Vector3.Cross(centreA, t1));
                // The grid reaches one metre past the circumradius, e.g. 17.5 m gives ceil(18.5 /
                // 6) = 4, a 9 x 9 grid of 81 candidates.
                int half = Mathf.CeilToInt((radiusM + 1f) / Spacing);
                // All candidates are collected and sorted together by distance from the sector centre, so the
                // disc budget is spent on the nearest spots first.
                var candidates = new List<KeyValuePair<float, KeyValuePair<Vector3, float>>>();
                for (int gi = -half; gi <= half; gi++) {
                    for (int gk = -half; gk <= half; gk++) {
                        float right = gi * Spacing, forward = gk * Spacing;
                        // A point on the tangent plane at the camera's radius, turned back into a
                        // direction so it lands on the sphere.
                        var cand = Norm(centreA * radial + t1 * right + t2 * forward);
                        if (w.Regions.Find(cand) != region) continue; // the disc stays inside the sector
                        float bigFullW = 0f;
                        // Only the first entry of Widths is used.
                        foreach (var full in Widths) { bigFullW = full; break; }
                        if (bigFullW <= 0f) continue;
                        // Sort key is the squared tangent-plane distance from the sector centre;
                        // the position lies at the camera's radius.
                        candidates.Add(new KeyValuePair<float, KeyValuePair<Vector3, float>>(right * right + forward * forward, new KeyValuePair<Vector3, float>(centre + cand * radial, bigFullW)));
                    }
                }
                // Only the big discs counted here are tested for coverage in the fine pass.
                int bigCount = candidates.Count;
                // Fine pass: a candidate is skipped when a big disc centre lies within 0.9 of that disc's half width
                int fineHalf = Mathf.CeilToInt((radiusM + 1f) / FineSpacing);
                for (int gi = -fineHalf; gi <= fineHalf; gi++) {
                    for (int gk = -fineHalf; gk <= fineHalf; gk++) {
                        float right = gi * FineSpacing, forward = gk * FineSpacing;
                        var cand = Norm(centreA * radial + t1 * right + t2 * forward);
                        if (w.Regions.Find(cand) != region) continue;
                        var pos = centre + cand * radial;
                        bool covered = false;
                        for (int k = 0; k < bigCount; k++) {
                            // With the 12 m width, a fine spot within 12 * 0.45 = 5.4 m of a big
                            // disc centre counts as covered.
                            var span = candidates[k].Value.Value * 0.5f * 0.9f;
                            var d = candidates[k].Value.Key - pos;
                            if (d.sqrMagnitude < span * span) { covered = true; break; }
                        }
                        if (covered) continue;
                        float fineFullW = 0f;
                        foreach (var full in FineWidths) { fineFullW = full; break; }
                        if (fineFullW <= 0f) continue;
                        // The 1,000,000 offset sorts every fine disc after every big one; the
                        // largest big key allowed by the 60 m limit is 2 * 66² = 8712.
                        candidates.Add(new KeyValuePair<float, KeyValuePair<Vector3, float>>(1000000f + right * right + forward * forward, new KeyValuePair<Vector3, float>(pos, fineFullW)));
                    }
                }
                if (candidates.Count == 0) { text = "sector " + region + ": no disc fits inside the sector"; return false; }
                // List.Sort is not stable, so discs at equal distance may come out in any order.
                candidates.Sort((a, b) => a.Key.CompareTo(b.Key));
                if (candidates.Count > MaxDiscs) candidates.RemoveRange(MaxDiscs, candidates.Count - MaxDiscs);
                var discs = new List<KeyValuePair<Vector3, float>>(candidates.Count);
                foreach (var kv in candidates) discs.Add(kv.Value);
                var job = new Job { CmdId = cmdId, T0 = t0, World = w, Region = region, Discs = discs,
                    NextAt = Time.realtimeSinceStartup, Before = w.RegionRemainingDust(region) };
                // Time limit is the planned run plus 25 s slack, e.g. 400 discs give 400 * 0.15 +
                // 25 = 85 s.
                job.Deadline = Time.realtimeSinceStartup + discs.Count * Gap + 25f;
                _job = job;
                text = "refill of sector " + region + " started: " + discs.Count + " discs (circumradius " + radiusM.ToString("F1", System.Globalization.CultureInfo.InvariantCulture)
                    + " m), about " + (discs.Count * Gap).ToString("F0", System.Globalization.CultureInfo.InvariantCulture) + " s, remaining before " + job.Before.ToString("F1", System.Globalization.CultureInfo.InvariantCulture);
                if (Plugin.Logger != null) Plugin.Logger.LogInfo("sector.fill: " + text);
                return true;
            } catch (Exception e) {
                text = e.GetType().Name + ": " + e.Message;
                return false;
            }
        }

        // One disc per step, spaced by Gap; the job ends when all discs are done, on cancel, on the time
        // limit, when the round ends or a crew joins, or on an exception.
        internal static void Tick(BridgeClient client) {
            // A local copy, because Finish clears _job partway through this call.
            var job = _job;
            if (job == null) return;
            var now = Time.realtimeSinceStartup;
            try {
                if (!MoonSession.InGame || MoonSession.Loading || MoonCrew.Joined) { Finish(client, job, "the round ended or a crew joined; stopped"); return; }
                if (job.Cancel) { Finish(client, job, "CANCELLED"); return; }
                if (now > job.Deadline) { Finish(client, job, "time limit reached"); return; }
                if (now < job.NextAt) return;
                if (job.Next >= job.Discs.Count) { Finish(client, job, null); return; }
                // Next advances before Fill, so a disc whose Fill throws still counts as attempted
                // in the final report.
                var disc = job.Discs[job.Next++];
                int raised;
                string why;
                if (DustRestore.Fill(job.World, disc.Key, disc.Value, job.Region, out raised, out why)) {
                    job.Ok++;
                    job.Raised += raised;
                } else if (why.Contains("no cleaning mask") || why.Contains("nothing to restore")) {
                    job.NoMask++;
                } else {
                    job.Refused++;
                    // Keeps at most two distinct refusal reasons, each cut to 600 characters.
                    if (job.Why.Count < 2 && !job.Why.Contains(why)) job.Why.Add(why.Length > 600 ? why.Substring(0, 600) : why);
                }
                // Measured from now rather than from the previous NextAt, so a slow frame never
                // causes a burst of catch-up discs.
                job.NextAt = now + Gap;
            } catch (Exception e) {
                Finish(client, job, "exception " + e.GetType().Name + ": " + e.Message);
            }
        }

        private static void Finish(BridgeClient client, Job j, string why) {
            // Cleared first so that a throw further down cannot leave a finished job running.
            _job = null;
            double after = -1d;
            // after stays -1 when the remaining dust cannot be read.
            try { after = j.World.RegionRemainingDust(j.Region); } catch { }
            // Success needs a normal end and at least one disc that filled or found its spot
            // already full.
            bool ok = why == null && j.Ok + j.NoMask > 0;
            string text = "sector " + j.Region + " refill " + (why == null ? "DONE" : "STOPPED (" + why + ")") + ": discs " + j.Next + "/" + j.Discs.Count
                + ", filled " + j.Ok + ", already full (never cleaned) " + j.NoMask + ", refused " + j.Refused + ", raised cells " + j.Raised
                + "; remaining " + j.Before.ToString("F1", System.Globalization.CultureInfo.InvariantCulture) + " -> " + after.ToString("F1", System.Globalization.CultureInfo.InvariantCulture)
                + " (the game re-evaluates the sector a moment later)" + (j.Why.Count > 0 ? "; refusals: " + string.Join(" | ", j.Why) : "")
                + "; the discs are clipped cell by cell to the sector, so nothing is written into a neighbour";
            if (Plugin.Logger != null) Plugin.Logger.LogInfo("sector.fill: " + text);
            // Elapsed milliseconds from Stopwatch ticks, e.g. 25,000,000 ticks at a frequency of
            // 10,000,000 give 2500 ms.
            client.SendResult(j.CmdId, ok, true, text, (int)Math.Min(int.MaxValue, j.Raised),
                (System.Diagnostics.Stopwatch.GetTimestamp() - j.T0) * 1000L / System.Diagnostics.Stopwatch.Frequency);
        }

        /// <summary>
        /// Only sets a flag; the job ends on the next Tick.
        /// </summary>
        internal static bool Cancel(out string text) {
            if (_job == null) { text = "no refill is running"; return false; }
            _job.Cancel = true;
            text = "cancel requested for the refill";
            return true;
        }

        // Disc width of the big grid.
        private static readonly float[] Widths = { 12f };

        // Disc width of the fine pass.
        private static readonly float[] FineWidths = { 5f };

        private sealed class Job {
            internal string CmdId; internal long T0;
            internal MoonWorld World; internal int Region;
            internal List<KeyValuePair<Vector3, float>> Discs;
            internal int Next, Ok, Refused, NoMask; internal long Raised;
            internal float NextAt, Deadline; internal bool Cancel;
            internal double Before;
            internal List<string> Why = new List<string>();
        }
    }
}
