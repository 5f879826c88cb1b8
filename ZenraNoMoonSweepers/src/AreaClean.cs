/*
 * Cleans dust over a square around the camera, one stroke per frame pump rather than all at once.
 * TryStart checks the session, builds the ordered surface points and stores them in the single
 * static job. Tick is called repeatedly with the bridge client and spends one stroke each time the
 * gap has passed. Finish clears the job and sends the result for the command id. Cancel only
 * raises a flag, so the job ends on the next Tick, and a new job can start only once Finish has
 * cleared the slot.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using ZenraNo.MoonSweepers.Bridge;
using MoonCleaners;
using UnityEngine;

namespace ZenraNo.MoonSweepers;

    // A square patch of cleaned dust around the pilot, made of small overlapping strokes with pauses.
    // Points are spaced 8 m on a grid, strokes are 12 m wide and 0.12 s apart, nearest points first.
    // It refuses while another job runs or while a co-op crew is joined.
    internal static class AreaClean
    {
        private const float StrokeWidth = 12.0f;
        private const float Spacing = 8.0f;
        private const float StrokeGap = 0.12f;
        private const int MaxStrokes = 1400;

        private sealed class Job
        {
            internal string CmdId;
            /// <summary>
            /// Stopwatch timestamp supplied by the caller; Finish turns the difference from now
            /// into elapsed milliseconds.
            /// </summary>
            internal long T0;
            internal MoonWorld World;
            internal List<Vector3> Points;
            internal float Side;
            /// <summary>
            /// Index of the next point, which is also the number of strokes done when Finish
            /// reports.
            /// </summary>
            internal int Next;
            internal int Changed;
            /// <summary>
            /// Realtime before which Tick does nothing; it starts at the creation time, so the
            /// first stroke runs on the first Tick.
            /// </summary>
            internal float NextAt;
            /// <summary>
            /// Stroke count times the gap plus 20 s of slack: 16 points give 1.92 + 20 = 21.92 s.
            /// </summary>
            internal float Deadline;
            internal bool Cancel;
        }

        /// <summary>
        /// The one running job, or null when idle; TryStart fills it and only Finish clears it.
        /// </summary>
        private static Job _job;
        internal static bool Busy => _job != null;

        /// <summary>
        /// Returns v unchanged when its length is at most 1e-9, so a zero vector never causes a
        /// division by zero.
        /// </summary>
        private static Vector3 Norm(Vector3 v)
        {
            var l = v.magnitude;
            return l > 1e-9f ? v / l : v;
        }

        // Returns false with a text reason (busy / no game / crew joined).
        internal static bool TryStart(string cmdId, long t0, float side, out string text)
        {
            try
            {
                if (_job != null) { text = "busy: an area job is already running; duplicate refused"; return false; }
                if (SectorFill.Busy) { text = "busy: a sector refill is running; refused"; return false; }
                if (Sector.Busy) { text = "busy: a sector job is running; refused"; return false; }
                if (!MoonSession.InGame || MoonSession.Loading) { text = "not in a game round"; return false; }
                if (MoonCrew.Joined) { text = "a co-op crew is joined; the local-only cleaning would desync the crew"; return false; }
                var world = UnityEngine.Object.FindFirstObjectByType<MoonWorld>();
                var cam = Camera.main;
                if (world == null || cam == null) { text = "no world / camera"; return false; }
                var center = world.transform.position;
                var surfDir = cam.transform.position - center;
                float alt = surfDir.magnitude;
                // Within 1 m of the centre the up direction is undefined, so the job is refused.
                if (alt <= 1.0f) { text = "the camera is at the moon centre"; return false; }
                var up = surfDir / alt;
                // The helper axis switches to world right when up is within about 26 degrees of
                // vertical, keeping the cross product away from zero; right and fwd then span the
                // tangent plane at the camera.
                var right = Norm(Vector3.Cross(up, Mathf.Abs(up.y) < 0.9f ? Vector3.up : Vector3.right));
                var fwd = Norm(Vector3.Cross(up, right));
                side = Mathf.Clamp(side, StrokeWidth, 300.0f);
                // Points per axis, after side is clamped to 12..300: side 30 gives ceil(18 / 8) +
                // 1 = 4, so offsets -12, -4, 4 and 12 m and 16 points; side 300 gives n = 37.
                int n = Mathf.Max(1, Mathf.CeilToInt((side - StrokeWidth) / Spacing) + 1);
                var ordered = new List<KeyValuePair<float, Vector3>>();
                for (int i = 0; i < n; i++)
                for (int j = 0; j < n; j++)
                {
                    float a = (i - (n - 1) * 0.5f) * Spacing;
                    float b = (j - (n - 1) * 0.5f) * Spacing;
                    var surf = Norm(up * alt + (right * a + fwd * b)) * alt;   // keep the arc radius
                    ordered.Add(new KeyValuePair<float, Vector3>(a * a + b * b, center + surf));
                }
                ordered.Sort((x, y) => x.Key.CompareTo(y.Key));   // strokes go outward from the pilot
                if (ordered.Count > MaxStrokes) ordered.RemoveRange(MaxStrokes, ordered.Count - MaxStrokes);
                var points = new List<Vector3>(ordered.Count);
                foreach (var kv in ordered) points.Add(kv.Value);
                _job = new Job
                {
                    CmdId = cmdId, T0 = t0, World = world, Points = points, Side = side,
                    NextAt = Time.realtimeSinceStartup,
                    Deadline = Time.realtimeSinceStartup + points.Count * StrokeGap + 20.0f,
                };
                text = "area " + side.ToString("0.#", CultureInfo.InvariantCulture) + " x " + side.ToString("0.#", CultureInfo.InvariantCulture) + " m started: " + points.Count + " strokes of " + StrokeWidth + " m, about " + (points.Count * StrokeGap).ToString("F0", CultureInfo.InvariantCulture) + " s";
                Plugin.Logger?.LogInfo("dust.clean_area: " + text);
                return true;
            }
            catch (Exception e) { text = e.GetType().Name + ": " + e.Message; return false; }
        }

        // One stroke per pump until all points are done (or stop conditions).
        internal static void Tick(BridgeClient client)
        {
            var j = _job;
            if (j == null) return;
            float now = Time.realtimeSinceStartup;
            try
            {
                // Stop conditions come before the time gate, so a cancel, round end or crew join
                // takes effect even between strokes.
                if (!MoonSession.InGame || MoonSession.Loading || MoonCrew.Joined) { Finish(client, j, "the round ended or a crew joined; stopped"); return; }
                if (j.Cancel) { Finish(client, j, "CANCELLED"); return; }
                if (now > j.Deadline) { Finish(client, j, "time limit reached"); return; }
                if (now < j.NextAt) return;
                // Completion is only noticed on a due tick after the last stroke, so at least one
                // gap after it.
                if (j.Next >= j.Points.Count) { Finish(client, j, null); return; }
                var p = j.Points[j.Next++];
                // A zero-length stroke at the point; its return value is summed into Changed and
                // reported as changedCells.
                j.Changed += j.World.CleanStroke(p, p, StrokeWidth, 1.0f);
                j.NextAt = now + StrokeGap;
            }
            catch (Exception e) { Finish(client, j, "exception " + e.GetType().Name + ": " + e.Message); }
        }

        private static void Finish(BridgeClient client, Job j, string why)
        {
            // The slot is cleared before the report is built, so a throwing send still leaves the
            // job stopped.
            _job = null;
            var done = why == null;
            var text = "area " + j.Side.ToString("0.#", CultureInfo.InvariantCulture) + " m " + (done ? "DONE" : "STOPPED (" + why + ")") + ": strokes " + j.Next + "/" + j.Points.Count + " changedCells=" + j.Changed + "; cleaned dust stays cleaned (it cannot be undone)";
            Plugin.Logger?.LogInfo("dust.clean_area: " + text);
            // Success needs a normal end and a non-negative change count; elapsed time is the
            // Stopwatch tick difference scaled to milliseconds.
            client.SendResult(j.CmdId, done && j.Changed >= 0, true, text, j.Changed,
                (Stopwatch.GetTimestamp() - j.T0) * 1000 / Stopwatch.Frequency);
        }

        internal static bool Cancel(out string text)
        {
            if (_job == null) { text = "no area job is running"; return false; }
            _job.Cancel = true; text = "cancel requested for the area job"; return true;
        }
    }
