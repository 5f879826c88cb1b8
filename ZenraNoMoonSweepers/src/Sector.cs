#nullable disable
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using UnityEngine;
using MoonCleaners;

namespace ZenraNo.MoonSweepers;

/// <summary>
/// `sector.clean` — LISTED dust cleaning. Cleans one named sector the way the game
/// does, then checks the game's own completion verdict.
///
/// A sector is described by its corner table. The corners are normalised to unit
/// directions from the moon centre, and their angular midpoint is the centre of the
/// stroke pattern.
///
/// Each pass sends strokes to `MoonWorld.CleanStroke` at points between the midpoint
/// and each corner (and each edge midpoint). Pass 1 uses width 12, pass 2 width 6 and
/// pass 3 width 3.5, each with denser points. After each pass we WAIT and re-read.
/// Termination is the game's `IsRegionComplete`, nothing else.
/// </summary>
internal static class Sector
{
    private const int MaxStrokes = 160;
    /// <summary>
    /// The limit covers all passes of one sector, with the spacing and waits included. A
    /// four-corner sector makes 9 + 25 + 41 = 75 strokes at 0.12 s each (about 9 s) plus three 6 s
    /// waits (18 s), about 27 s; the most the stroke cap lets three passes take is 147 strokes
    /// (eight corners), about 18 s of strokes plus the waits, and frame steps stretch each gap a
    /// little, so the limit is 40 s.
    /// </summary>
    private const float MaxSeconds = 40f;
    private const float StrokeGap = 0.12f;   // real seconds between stroke calls
    private const float WaitForGame = 6f;    // real seconds after a pass before re-reading

    private sealed class Job
    {
        public string CmdId; public long T0;
        public MoonWorld World; public int Region;
        public Vector3 Centre; public float Radius;           // moon frame, radius = moon centre→camera
        public Vector3[] Corner;                              // unit dir from moon centre
        public Vector3 Mid;                                   // angular midpoint (unit dir)
        public int Pass;                                      // 1 wide, 2 narrow, 3 finish
        public List<Vector3> Points;                          // stroke endpoint world positions
        public float Width;
        public int Next; public int Strokes; public int Changed;
        public float NextAt; public float WaitUntil; public float Deadline;
        public bool Waiting; public bool Cancel;
        public double StartRemaining;
    }

    internal static bool Busy { get { return _job != null; } }
    private static Job _job;

    // ---------------------------------------------------------------------

    private static Vector3 Norm(Vector3 v)
    {
        float m = v.magnitude;
        // Vectors shorter than 1e-9 come back unchanged rather than being divided by a near-zero
        // length.
        return m > 1e-9f ? v / m : v;
    }

    // Validates one sector and builds its job. Returns null (with `why` set) on any
    // failure — the caller decides whether to report that or move to the next one.
    private static Job Prepare(MoonWorld world, MoonRegions regions, int id,
        Vector3 centre, float radius, string cmdId, long t0, out string why)
    {
        why = null;
        if (world.IsRegionComplete(id)) { why = "sector " + id + " is already complete (nothing to do)"; return null; }

        Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Vector3> corners = regions.Corners(id);
        if (corners == null || corners.Length < 3) { why = "sector " + id + " has no corner data"; return null; }
        Vector3[] c = new Vector3[corners.Length];
        Vector3 mid = Vector3.zero;
        for (int k = 0; k < corners.Length; k++)
        {
            // A corner of length ~1 is already a direction; otherwise, if it lies near
            // the moon sphere, it is a world position and is taken relative to the centre.
            Vector3 dir = corners[k].magnitude > 0.5f && corners[k].magnitude < 1.5f
                ? corners[k]
                : (Mathf.Abs((corners[k] - centre).magnitude - radius) < radius * 0.2f ? corners[k] - centre : corners[k]);
            // With radius 100, the band is 80 to 120 m from the centre. A corner outside that
            // band, and not of length about 1, is normalised as it stands.
            c[k] = Norm(dir);
            mid += c[k];
        }
        Vector3 m0 = Norm(mid);
        // Largest deviation among the corners is the angular half-extent the bound rests on.
        float extMax = 0f;
        for (int k = 0; k < c.Length; k++) extMax = Mathf.Max(extMax, Vector3.Angle(m0, c[k]));
        // This converts degrees to an arc length at the camera's distance. For example, 10° at
        // radius 100 gives about 17.5 m, which is inside the accepted range of 3 to 60 m.
        float circumM = extMax * Mathf.Deg2Rad * radius;
        if (circumM < 3f || circumM > 60f) { why = "sector " + id + ": the corner geometry looks wrong (circumradius " + circumM.ToString("F1", CultureInfo.InvariantCulture) + " m); refused"; return null; }

        Job j = new Job { CmdId = cmdId, T0 = t0, World = world, Region = id, Centre = centre, Radius = radius, Corner = c, Mid = m0 };
        // Each sector, queued ones included, gets its own 40 s from the moment it is prepared.
        j.Deadline = Time.realtimeSinceStartup + MaxSeconds;
        j.StartRemaining = world.RegionRemainingDust(id);
        BuildPass(j, 1);
        j.NextAt = Time.realtimeSinceStartup;
        why = "sector " + id + " started: " + j.Points.Count + " strokes of " + j.Width.ToString("0.#", CultureInfo.InvariantCulture)
            + " m (circumradius " + circumM.ToString("F1", CultureInfo.InvariantCulture) + " m, remaining " + j.StartRemaining.ToString("F1", CultureInfo.InvariantCulture) + ")";
        return j;
    }

    // `count` = how many sectors to clean, nearest first (1 = just the one you stand
    // in, 25 = all of them). A list — not a range — because sector ids are ordered by
    // angle, not by number. False if busy. Cleaning is one sector at a time, so a
    // queue walks itself: when the current sector finishes the next one starts, and
    // the result only goes out once, at the end, with the total. One failed sector
    // does not stop the rest.
    internal static bool TryStart(string cmdId, long t0, int count, out string text)
    {
        try
        {
            if (_job != null) { text = "busy: a sector job is already running (region " + _job.Region + ", " + _job.Strokes + " strokes); duplicate refused"; return false; }
            if (SectorFill.Busy) { text = "busy: a sector refill is running; refused"; return false; }
            if (AreaClean.Busy) { text = "busy: an area job is running; refused"; return false; }
            if (!MoonSession.InGame || MoonSession.Loading) { text = "not in a game round"; return false; }
            if (MoonCrew.Joined) { text = "a co-op crew is joined; the local-only cleaning would desync the crew"; return false; }
            MoonWorld world = Object.FindFirstObjectByType<MoonWorld>();
            if (world == null) { text = "MoonWorld not found"; return false; }
            Camera cam = Camera.main;
            if (cam == null) { text = "Camera.main not available"; return false; }
            MoonRegions regions = world.Regions;
            if (regions == null) { text = "world.Regions is null"; return false; }

            Vector3 centre = world.transform.position;
            Vector3 userRaw = (cam.transform.position - centre);
            float radius = userRaw.magnitude;
            if (!(radius > 1f)) { text = "the camera is at the moon centre"; return false; }
            Vector3 user = userRaw / radius;
            int current = regions.Find(user);
            if (current < 0 || current >= regions.Count) { text = "the player is not inside a sector (Find returned " + current + ")"; return false; }

            // Build the target list: the sector you are in first (cleaning under your
            // feet is what you want), then the rest ordered by angle from you.
            // Clamp to all 25. Asking for more than exist is fine —
            // the angular sort takes what exists.
            count = Mathf.Clamp(count, 1, 25);
            List<int> targets = new List<int>();
            if (count > 1)
            {
                List<KeyValuePair<float, int>> all = new List<KeyValuePair<float, int>>();
                for (int id = 0; id < regions.Count; id++)
                {
                    if (id == current || world.IsRegionComplete(id)) continue;      // skip done ones
                    Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Vector3> cs = regions.Corners(id);
                    if (cs == null || cs.Length < 3) continue;
                    Vector3 m = Vector3.zero;
                    for (int k = 0; k < cs.Length; k++)
                    {
                        // This uses the same corner rule as Prepare, so the sort ranks sectors by
                        // the midpoint that Prepare will actually use.
                        Vector3 u = cs[k].magnitude > 0.5f && cs[k].magnitude < 1.5f
                            ? cs[k] : (Mathf.Abs((cs[k] - centre).magnitude - radius) < radius * 0.2f ? cs[k] - centre : cs[k]);
                        m += Norm(u);
                    }
                    // The key is the angle in degrees between the player's direction and the
                    // sector midpoint.
                    all.Add(new KeyValuePair<float, int>(Vector3.Angle(user, Norm(m)), id));
                }
                all.Sort(delegate(KeyValuePair<float, int> a, KeyValuePair<float, int> b) { return a.Key.CompareTo(b.Key); });
                // The sector you are in first — cleaning under your feet is the normal
                // case and the nearest one — then the rest nearest-first.
                if (!world.IsRegionComplete(current)) targets.Add(current);
                // Fill to `count` with the remaining incomplete sectors, nearest first.
                for (int i = 0; i < all.Count && targets.Count < count; i++) targets.Add(all[i].Value);
            }
            else targets.Add(current);

            if (targets.Count == 0) { text = "every sector near you is already complete (nothing to do)"; return false; }

            // Begin with the first one that prepares; if it fails (already complete,
            // bad geometry) try the next. A single-sector request still reports why.
            string why = null;
            Job job = null;
            while (targets.Count > 0 && job == null)
            {
                job = Prepare(world, regions, targets[0], centre, radius, cmdId, t0, out why);
                targets.RemoveAt(0);
                // With count 1 the list holds only the current sector, so its failure reason is
                // returned as is. For a larger count, a failed sector is dropped and the next one
                // is tried.
                if (job == null && count == 1) { text = why; return false; }
            }
            if (job == null) { text = why ?? "no sector could be prepared"; return false; }

            // Sectors that failed before the first successful Prepare appear in neither the queue
            // nor the totals.
            _queue.Clear();
            _queue.AddRange(targets);
            _qWorld = world; _qRegions = regions; _qCentre = centre; _qRadius = radius;
            _agg = new Agg { CmdId = cmdId, T0 = t0, Total = 1 + targets.Count, Before = job.StartRemaining };
            _job = job;
            text = (count > 1 ? _agg.Total + " sector(s) queued, " : "") + why;
            Plugin.Logger?.LogInfo("sector.clean: " + text);
            return true;
        }
        catch (System.Exception e) { text = e.GetType().Name + ": " + e.Message; return false; }
    }

    private static void BuildPass(Job j, int pass)
    {
        j.Pass = pass;
        List<Vector3> pts = new List<Vector3>();
        int n = j.Corner.Length;

        // A stroke point lies between the mid point and a target direction;
        // `t` is the fraction of the way toward that direction.
        System.Action<Vector3, float> Add = delegate(Vector3 dir, float t)
        {
            // This is a straight-line blend renormalised onto the sphere, so `t` is only roughly
            // the angular fraction. Points lie at the camera's distance from the centre.
            Vector3 d = Norm(j.Mid + (dir - j.Mid) * t);
            pts.Add(j.Centre + d * j.Radius);
        };
        // Every pass starts with a stroke at the midpoint.
        pts.Add(j.Centre + j.Mid * j.Radius);

        // Pass 1 makes 1 + 2n points, for example 9 when n is 4. Pass 2 makes 1 + 6n and pass 3
        // makes 1 + 10n. Edge directions use adjacent corners with wrap-around, so the corners
        // must be in boundary order. At n = 9 the three passes need 165 strokes, which is over the
        // 160 cap.
        if (pass == 1) { j.Width = 12f; for (int i = 0; i < n; i++) { Add(j.Corner[i], 0.65f); Add(Norm(j.Corner[i] + j.Corner[(i + 1) % n]), 0.85f); } }
        else { j.Width = pass == 2 ? 6f : 3.5f; float[] fr = pass == 2 ? new float[] { 0.35f, 0.7f, 1f } : new float[] { 0.2f, 0.4f, 0.6f, 0.8f, 1f }; for (int i = 0; i < n; i++) foreach (float t in fr) { Add(j.Corner[i], t); Add(Norm(j.Corner[i] + j.Corner[(i + 1) % n]), System.Math.Min(1f, t + 0.05f)); } }
        // NextAt is left alone, so the first stroke of a new pass fires on the next tick.
        j.Points = pts; j.Next = 0; j.Waiting = false;
    }

    // One stroke per tick, with the real-time spacing between.
    internal static void Tick(Bridge.BridgeClient client)
    {
        Job j = _job;
        if (j == null) return;
        float now = Time.realtimeSinceStartup;
        try
        {
            if (!MoonSession.InGame || MoonSession.Loading || MoonCrew.Joined)
            { Finish(client, j, false, "the round ended or a crew joined; stopped"); return; }
            if (j.Cancel) { Finish(client, j, false, "CANCELLED"); return; }
            if (now > j.Deadline) { Finish(client, j, false, "time limit reached"); return; }

            if (j.Waiting)
            {
                // Completion is checked on every tick while waiting, so a sector can finish before
                // the wait runs out.
                if (j.World.IsRegionComplete(j.Region)) { Finish(client, j, true, null); return; }
                if (now < j.WaitUntil) return;
                // A new pass is only built after pass 3 is excluded and the stroke cap is not yet
                // reached. Otherwise the sector ends as not complete.
                if (j.Pass >= 3 || j.Strokes >= MaxStrokes)
                { Finish(client, j, false, "the game does not call the sector complete after every pass"); return; }
                BuildPass(j, j.Pass + 1);
                return;
            }
            if (now < j.NextAt) return;
            if (j.Strokes >= MaxStrokes) { Finish(client, j, false, "stroke limit reached"); return; }

            Vector3 p = j.Points[j.Next];
            // With the same start and end point, each stroke is a dab at one point. The call's
            // return value is summed as changed cells.
            j.Changed += j.World.CleanStroke(p, p, j.Width, 1f);
            j.Strokes++;
            j.Next++;
            j.NextAt = now + StrokeGap;
            if (j.Next >= j.Points.Count) { j.Waiting = true; j.WaitUntil = now + WaitForGame; }
        }
        catch (System.Exception e) { Finish(client, j, false, "exception " + e.GetType().Name + ": " + e.Message); }
    }

    private static void Finish(Bridge.BridgeClient client, Job j, bool ok, string why)
    {
        // _job is cleared first so that Busy turns false even if the report throws, and so that a
        // queued Prepare below can install the next job.
        _job = null;
        double remaining = -1; bool complete = false;
        // A failed read leaves remaining at -1 and complete at false.
        try { remaining = j.World.RegionRemainingDust(j.Region); complete = j.World.IsRegionComplete(j.Region); } catch { }
        string text = "sector " + j.Region + (ok ? " COMPLETE by the game's own check" : " NOT complete (" + why + ")")
            + ": strokes=" + j.Strokes + " passes=" + j.Pass + " changedCells=" + j.Changed
            + " remaining " + j.StartRemaining.ToString("F1", CultureInfo.InvariantCulture) + " -> " + remaining.ToString("F1", CultureInfo.InvariantCulture)
            + " IsRegionComplete=" + complete.ToString()
            + (ok ? "" : "; cleaned dust stays cleaned (it cannot be undone)");
        Plugin.Logger?.LogInfo("sector.clean: " + text);

        // Single-sector request: report it directly.
        Agg a = _agg;
        if (a == null || a.Total <= 1)
        {
            _agg = null;
            _queue.Clear();
            // Elapsed time is converted from Stopwatch ticks to milliseconds. For example,
            // 25,000,000 ticks at a frequency of 10,000,000 gives 2500 ms.
            client.SendResult(j.CmdId, ok, true, text, j.Changed, (Stopwatch.GetTimestamp() - j.T0) * 1000 / Stopwatch.Frequency);
            return;
        }

        // Queue mode: account for this one, then continue with the next.
        a.Done++;
        if (ok) a.Complete++;
        a.Strokes += j.Strokes; a.Changed += j.Changed;
        a.Notes.Add(j.Region + (ok ? ":ok" : ":" + why));

        // `why` is null on success, so test it explicitly.
        bool stop = j.Cancel || (why != null && (why.StartsWith("the round ended") || why.StartsWith("CANCELLED")));
        while (!stop && _queue.Count > 0)
        {
            int next = _queue[0];
            _queue.RemoveAt(0);
            string why2;
            // The world, centre and radius come from the start of the request, not from where the
            // camera is now.
            Job nj = Prepare(_qWorld, _qRegions, next, _qCentre, _qRadius, a.CmdId, a.T0, out why2);
            if (nj == null)
            {
                // A skipped sector still counts as done, so Done reaches Total.
                a.Done++;
                a.Notes.Add(next + ":skipped(" + why2 + ")");
                continue;
            }
            a.Before += nj.StartRemaining;
            _job = nj;
            // On success, why2 holds the start message from Prepare.
            Plugin.Logger?.LogInfo("sector.clean (" + (a.Done + 1) + "/" + a.Total + "): " + why2);
            return;
        }
        _queue.Clear();
        _agg = null;

        string summary = a.Complete + " of " + a.Total + " sector(s) complete by the game's own check"
            + ": strokes=" + a.Strokes + " changedCells=" + a.Changed
            + " [" + string.Join(", ", a.Notes) + "]"
            + (stop ? "; stopped early" : "")
            + "; cleaned dust stays cleaned (it cannot be undone)";
        Plugin.Logger?.LogInfo("sector.clean: " + summary);
        // The request reports success if at least one sector was completed.
        client.SendResult(a.CmdId, a.Complete > 0, true, summary, a.Changed,
            (Stopwatch.GetTimestamp() - a.T0) * 1000 / Stopwatch.Frequency);
    }

    internal static string Status()
    {
        Job j = _job;
        if (j == null) return "no sector job is running";
        double r = -1;
        try { r = j.World.RegionRemainingDust(j.Region); } catch { }
        return "sector " + j.Region + " pass " + j.Pass + (j.Waiting ? " (waiting for the game)" : " stroke " + j.Next + "/" + j.Points.Count)
            + " strokes=" + j.Strokes + "/" + MaxStrokes + " remaining=" + r.ToString("F1", CultureInfo.InvariantCulture);
    }

    internal static bool Cancel(out string text)
    {
        if (_job == null) { text = "no sector job is running"; return false; }
        _job.Cancel = true;
        // Clearing the queue means nothing follows the current sector. The flag itself takes
        // effect on the next Tick.
        _queue.Clear();
        text = "cancel requested for sector " + _job.Region + " (stops before the next stroke)";
        return true;
    }

    // Queue-mode state. A job walks several sectors; the result is sent once, at the
    // end, with the totals.
    private static readonly List<int> _queue = new List<int>();
    private sealed class Agg { public string CmdId; public long T0; public int Total, Done, Complete, Strokes, Changed; public double Before; public List<string> Notes = new List<string>(); }
    private static Agg _agg;
    private static MoonWorld _qWorld;
    private static MoonRegions _qRegions;
    private static Vector3 _qCentre;
    private static float _qRadius;
}
