using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using MoonCleaners;
using ZenraNo.MoonSweepers.Bridge;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ZenraNo.MoonSweepers;

// Cleans dust around the aimed spot with the game's own clean stroke.  The
// units are planned as strokes (largest first, at most 12 m across) and
// written as a spiral from the spot; once the spiral's tries are spent the
// places are picked at random within 150 m of the spot.  The work is spread
// over frames under a per-frame time budget.
internal static class DustBurst
{
    /// <summary>
    /// State of one cleaning job. Attempts, Ring and InRing are never reset between strokes, so the
    /// spiral keeps growing outward and the 500 spiral tries and 700 total tries are shared by all
    /// strokes of the job.
    /// </summary>
    private sealed class Job
    {
        public string CmdId;
        public long T0;
        public MoonWorld World;
        public Vector3 Centre;      // the spot
        public Vector3 Up;
        public Vector3 E1;
        public Vector3 E2;
        public float Radius;        // distance from the planet's centre
        public float Spacing;       // stroke centre spacing inside a ring
        public List<float> Widths = new();
        public int Units;
        public int Next;            // next stroke to write
        public int Ring = 0;
        public int InRing = 0;
        public int Attempts;        // places tried
        public int Changed;
        public int Strokes;         // strokes actually written
        public float Deadline;
        public System.Random Rng;
    }

    /// <summary>
    /// All jobs are stepped in turn on each frame until the frame budget is spent.
    /// </summary>
    private static readonly List<Job> _jobs = [];

    // Time budget per frame and per job.
    private const float FrameBudgetMs = 8f;
    private const float JobSeconds = 4f;
    // Spacing of the spiral cells around the spot, as a fraction of the
    // widest stroke's width.
    private const float SpiralSpacing = 0.85f;

    // Places tried on the spiral before random places further out are used.
    private const int SpiralAttempts = 500;
    private const int MaxJobs = 64;
    // Places tried in all before the job gives up.
    private const int MaxAttempts = 700;
    /// <summary>
    /// Random offsets are drawn per axis within ±150 m, which makes a square on the tangent plane,
    /// so a place can be up to about 212 m from the spot.
    /// </summary>
    private const float FarMetres = 150f;

    private static BridgeClient _client;
    // The largest number of cells changed seen so far per stroke width (in
    // tenths of a metre); a stroke counts as written once it changes at least
    // half of that.
    private static readonly Dictionary<int, int> _full = [];
    /// <summary>
    /// The value -1 matches no frame, so the first call restarts the clock.
    /// </summary>
    private static int _clockFrame = -1;
    private static readonly Stopwatch _clock = new();

    internal static bool Busy => _jobs.Count > 0;

    private static Vector3 Norm(Vector3 v)
    {
        float m = v.magnitude;
        return m > 1e-9f ? v / m : v;
    }

    /// <summary>
    /// There is one clock per frame, shared by Start and Tick, so the 8 ms budget covers both on
    /// the same frame.
    /// </summary>
    private static Stopwatch FrameClock()
    {
        int f = Time.frameCount;
        if (f != _clockFrame) { _clockFrame = f; _clock.Restart(); }
        return _clock;
    }

    private static long Ms(long t0) =>
        (Stopwatch.GetTimestamp() - t0) * 1000 / Stopwatch.Frequency;

    // --- on a frame thread, from a queued dust.clean_patch command ---

    internal static void Start(BridgeClient client, AcceptedCommand cmd, long t0)
    {
        _client = client;
        float dist = (float)(double)cmd.Params["distance"];
        float width = (float)(double)cmd.Params["width"];
        int units = (int)Math.Round((double)cmd.Params["units"]);
        if (!GameActions.TryGetPatchTarget(dist, out var world, out var target, out var why))
        {
            client.SendResult(cmd.Id, false, false, why, 0, Ms(t0));
            return;
        }
        if (_jobs.Count >= MaxJobs)
        {
            client.SendResult(cmd.Id, false, false,
                "busy: " + _jobs.Count + " cleaning jobs are running", 0, Ms(t0));
            return;
        }
        var centre = world.transform.position;
        var d = target - centre;
        float r = d.magnitude;
        if (r <= 1f)
        {
            client.SendResult(cmd.Id, false, false, "the target is at the moon centre", 0, Ms(t0));
            return;
        }
        var up = d / r;
        var e1 = Norm(Vector3.Cross(up, Mathf.Abs(up.y) < 0.9f ? Vector3.up : Vector3.right));
        var e2 = Norm(Vector3.Cross(up, e1));
        var j = new Job
        {
            CmdId = cmd.Id, T0 = t0, World = world, Centre = centre,
            Up = up, E1 = e1, E2 = e2, Radius = r, Units = units,
            Rng = new System.Random(Environment.TickCount ^ units),
            Widths = DustPlan.Strokes(units, width, DustPlan.MaxStroke),
        };
        j.Spacing = Math.Max(0.5f, j.Widths[0] * SpiralSpacing);
        j.Deadline = Time.realtimeSinceStartup + JobSeconds;
        _jobs.Add(j);
        // write the first strokes on this frame already
        var sw = FrameClock();
        // Start may finish a short job at once, and it is then taken off the list.
        if (Step(j, sw)) _jobs.Remove(j);
    }

    internal static void Tick(BridgeClient client)
    {
        if (_jobs.Count == 0) return;
        _client = client;
        var sw = FrameClock();
        for (int i = 0; i < _jobs.Count;)
        {
            // After RemoveAt, the next job slides into index i, so i advances only when the job
            // stays.
            if (Step(_jobs[i], sw)) _jobs.RemoveAt(i); else i++;
            // The budget is checked after each job, and every Step makes at least one try, so one
            // job still advances on a frame whose budget is already spent.
            if (sw.Elapsed.TotalMilliseconds > FrameBudgetMs) break;
        }
    }

    // --- per job ---

    // The next point of the spiral on the tangent plane from the patch
    // centre, around the moon's centre, at the spot's radius.
    private static Vector3 NextPoint(Job j)
    {
        float x, y;
        // Attempts counts the places already tried, because Step increments it after this call.
        if (j.Attempts >= SpiralAttempts)
        {
            // the spiral's tries are spent: random places around the spot
            x = ((float)j.Rng.NextDouble() * 2f - 1f) * FarMetres;
            y = ((float)j.Rng.NextDouble() * 2f - 1f) * FarMetres;
        }
        else if (j.Ring == 0)
        {
            x = 0f; y = 0f;
            j.Ring = 1; j.InRing = 0;
        }
        else
        {
            DustPlan.Place(j.Ring, j.InRing, j.Spacing, out x, out y);
            if (++j.InRing >= 6 * j.Ring) { j.Ring++; j.InRing = 0; }
        }
        return j.Centre + Norm(j.Up * j.Radius + (j.E1 * x + j.E2 * y)) * j.Radius;
    }

    private static bool Step(Job j, Stopwatch sw)
    {
        try
        {
            if (!MoonSession.InGame || MoonSession.Loading || MoonCrew.Joined)
                return Finish(j, "the round ended or a crew joined; stopped");
            while (true)
            {
                if (j.Next >= j.Widths.Count) return Finish(j, null);
                if (Time.realtimeSinceStartup > j.Deadline) return Finish(j, "time limit reached");
                if (j.Attempts >= MaxAttempts) return Finish(j, "no more dust found within reach");
                var p = NextPoint(j);
                j.Attempts++;
                float width = j.Widths[j.Next];
                // p is passed as both ends of the stroke.
                int changed = j.World.CleanStroke(p, p, width, 1f);
                // Changed cells count toward the total even when the stroke is not counted as
                // written.
                if (changed > 0)
                {
                    j.Changed += changed;
                    int tenths = (int)Math.Round(width * 10f);
                    _full.TryGetValue(tenths, out int full);
                    // The first stroke of a width sets the best count for that width and always
                    // counts as written.
                    if (changed > full) _full[tenths] = full = changed;
                    // With a best count of 400 cells, a stroke changing 200 counts as written,
                    // while one changing 199 is retried at the next place.
                    if (changed * 2 >= full)
                    {
                        j.Strokes++;
                        j.Next++;
                    }
                    // else: too few cells changed here — try the next place
                    // with the same width
                }
                // Returning false keeps the job for the next frame.
                if (sw.Elapsed.TotalMilliseconds > FrameBudgetMs) return false;
            }
        }
        catch (Exception ex)
        {
            return Finish(j, "exception " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    private static bool Finish(Job j, string why)
    {
        bool done = j.Next >= j.Widths.Count;
        string msg = j.Units + " gift unit(s) -> " + j.Strokes + "/" + j.Widths.Count
            + " stroke(s) of up to "
            + j.Widths[0].ToString("0.##", CultureInfo.InvariantCulture) + " m where dust was found, "
            + j.Changed + " cells changed, "
            + j.Attempts + " place(s) tried"
            + (done ? "" : "; " + (why ?? "stopped"))
            + "; cleaned dust stays cleaned (it cannot be undone)";
        Plugin.Logger?.LogInfo("dust.clean_patch: " + msg);
        // Success only needs one place tried, even if no dust was cleaned.
        bool ok = j.Attempts > 0;
        _client?.SendResult(j.CmdId, ok, ok, msg, j.Changed, Ms(j.T0));
        return true;
    }
}
