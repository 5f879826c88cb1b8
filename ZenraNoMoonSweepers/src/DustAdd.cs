using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using ZenraNo.MoonSweepers.Bridge;
using MoonCleaners;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ZenraNo.MoonSweepers;

// Adds gift dust at the aimed spot.  The gift's units are planned as a set of
// discs, largest first and at most 25 m across, and each disc is written on
// its own frame as a centred spiral around the spot.  A disc that finds no
// place near the spot within a number of tries is put on ground elsewhere on
// the moon; the job stops on the time limit, when the round ends or when a
// crew joins.
internal static class DustAdd
{
    /// <summary>
    /// State of one gift. Attempts counts tries for the current stroke only, and a written stroke
    /// resets the spiral to the spot.
    /// </summary>
    private sealed class Job
    {
        public string CmdId;
        public long T0;
        public MoonWorld World;
        public Vector3 Centre;
        public Vector3 Up;
        public Vector3 E1;
        public Vector3 E2;
        public float Radius;
        public float Spacing;
        public List<float> Widths;
        public int Units;
        public int Next; // next stroke to write
        public int Ring;
        public int InRing;
        public int Attempts; // tries for the current stroke
        public int Discs; // strokes actually written
        public int Raised;
        public int Far; // strokes put on ground elsewhere on the moon
        public float Deadline;
        public double Metres;
        public float W1;
        public string LastWhy = "";
    }

    /// <summary>
    /// Jobs run one at a time in arrival order, and Tick steps only the first one on a frame.
    /// </summary>
    private static readonly List<Job> _jobs = [];

    private const int MaxJobs = 64;
    private const int SpiralAttempts = 30;
    private const int MaxPerFrame = 12; // tries per frame
    private const float JobSeconds = 6f;

    // Spacing of the spiral cells around the spot, as a fraction of the
    // widest stroke's width.
    private const float SpiralSpacing = 0.85f;

    private static BridgeClient _client;

    private static long Ms(long t0) =>
        (Stopwatch.GetTimestamp() - t0) * 1000 / Stopwatch.Frequency;

    private static Vector3 Norm(Vector3 v)
    {
        float m = v.magnitude;
        return m > 1e-9f ? v / m : v;
    }

    // --- on a frame, from a queued exp.adddust command ---

    internal static void Start(BridgeClient client, AcceptedCommand cmd, long t0)
    {
        _client = client;
        // The parameters must be boxed doubles, because unboxing any other type throws.
        float width = (float)(double)cmd.Params["width"];
        float distance = (float)(double)cmd.Params["distance"];
        int units = (int)Math.Round((double)cmd.Params["units"]);
        if (!GameActions.TryGetPatchTarget(distance, out var world, out var hit, out var why))
        {
            client.SendResult(cmd.Id, false, false, "REFUSED: " + why, 0, Ms(t0));
            return;
        }
        if (_jobs.Count >= MaxJobs)
        {
            client.SendResult(cmd.Id, false, false,
                "busy: " + _jobs.Count + " dust jobs are running", 0, Ms(t0));
            return;
        }
        var centre = world.transform.position;
        var d = hit - centre;
        float r = d.magnitude;
        // Within 1 m of the moon centre the up direction is not defined.
        if (r <= 1f)
        {
            client.SendResult(cmd.Id, false, false, "REFUSED: the target is at the moon centre", 0, Ms(t0));
            return;
        }
        var up = d / r;
        // The helper axis switches when up is nearly vertical, because crossing near-parallel
        // vectors gives a near-zero result.
        var e1 = Norm(Vector3.Cross(up, Mathf.Abs(up.y) < 0.9f ? Vector3.up : Vector3.right));
        var e2 = Norm(Vector3.Cross(up, e1));
        var job = new Job
        {
            CmdId = cmd.Id, T0 = t0, World = world, Centre = centre,
            Up = up, E1 = e1, E2 = e2, Radius = r, Units = units, W1 = width,
            Widths = DustPlan.Strokes(units, width, 25f),
        };
        // The spiral spacing never drops below 0.5 m. For a 10 m widest disc it is 8.5 m.
        job.Spacing = Math.Max(0.5f, job.Widths[0] * SpiralSpacing);
        _jobs.Add(job);
    }

    internal static void Tick(BridgeClient client)
    {
        if (_jobs.Count == 0) return;
        _client = client;
        // A job's time runs from its first step, not while it waits behind the ones before it.
        if (_jobs[0].Deadline == 0f) _jobs[0].Deadline = Time.realtimeSinceStartup + JobSeconds;
        if (Step(_jobs[0])) _jobs.RemoveAt(0);
    }

    // --- per job, on the frame ---

    // The spiral along the tangent plane from the spot, around the moon's
    // centre, at the spot's radius.
    private static Vector3 NextPoint(Job j)
    {
        float x, y;
        // The first point of every stroke is the spot itself, and ring k then has 6k cells.
        if (j.Ring == 0)
        {
            x = 0f; y = 0f;
            j.Ring = 1; j.InRing = 0;
        }
        else
        {
            DustPlan.Place(j.Ring, j.InRing, j.Spacing, out x, out y);
            if (++j.InRing >= 6 * j.Ring) { j.Ring++; j.InRing = 0; }
        }
        // The plane offset is pushed back onto the sphere of the spot's radius. At a radius of 500
        // m, a 10 m offset lands 500 m from the centre, about 10 m along the surface.
        return j.Centre + Norm(j.Up * j.Radius + (j.E1 * x + j.E2 * y)) * j.Radius;
    }

    private static bool Step(Job j)
    {
        try
        {
            if (!MoonSession.InGame || MoonSession.Loading || MoonCrew.Joined)
                return Finish(j, "the round ended or a crew joined; stopped");
            for (int step = 0; step < MaxPerFrame; step++)
            {
                if (j.Next >= j.Widths.Count) return Finish(j, null);
                if (Time.realtimeSinceStartup > j.Deadline) return Finish(j, "time limit reached");
                float width = j.Widths[j.Next];
                // The first 30 tries of a stroke go to the spiral. After that, one placement
                // elsewhere is tried, and if it fails the whole job ends.
                if (j.Attempts < SpiralAttempts)
                {
                    j.Attempts++;
                    if (DustRestore.Fill(j.World, NextPoint(j), width, -1,
                            out int raised, out string fillWhy))
                    {
                        j.Discs++; j.Raised += raised;
                        j.Next++; j.Attempts = 0; j.Ring = 0; j.InRing = 0;
                        // Returning after a written disc keeps the job to one disc per frame.
                        return j.Next >= j.Widths.Count ? Finish(j, null) : false;
                    }
                    else
                    {
                        // The reason is kept for the final report, cut to 140 characters.
                        j.LastWhy = fillWhy.Length > 140 ? fillWhy.Substring(0, 140) : fillWhy;
                    }
                }
                else if (DustRestore.AddElsewhere(
                             j.World, NextPoint(j), width, out string farWhy))
                {
                    j.Discs++; j.Far++;
                    j.Next++; j.Attempts = 0; j.Ring = 0; j.InRing = 0;
                    // AddElsewhere's message is kept even when it succeeds, so the report shows
                    // where the disc went.
                    j.LastWhy = farWhy.Length > 160 ? farWhy.Substring(0, 160) : farWhy;
                    return j.Next >= j.Widths.Count ? Finish(j, null) : false;
                }
                else
                {
                    j.LastWhy = farWhy.Length > 160 ? farWhy.Substring(0, 160) : farWhy;
                    return Finish(j, "no ground to put dust on: " + j.LastWhy);
                }
            }
            return false;
        }
        catch (Exception ex)
        {
            // Any exception ends the job and is reported, so a failing job is never stepped again.
            return Finish(j, "exception " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    private static bool Finish(Job j, string why)
    {
        // The job counts as successful once any disc is written, even if it stopped early.
        bool ok = j.Discs > 0;
        string msg = j.Units + " gift unit(s) -> " + j.Discs + "/" + j.Widths.Count
            + " dust disc(s) of up to "
            + j.Widths[0].ToString("0.##", CultureInfo.InvariantCulture) + " m written ("
            + j.Raised + " cells raised near the player"
            + (j.Far > 0 ? ", " + j.Far + " disc(s) put on ground elsewhere on the moon" : "") + ")"
            + (j.Discs == j.Widths.Count ? "" : "; " + (why ?? "stopped"));
        Plugin.Logger?.LogInfo("exp.adddust: " + msg);
        _client?.SendResult(j.CmdId, ok, ok || why == null,
            ok ? msg : "REFUSED: " + msg, j.Raised, Ms(j.T0));
        // This always returns true, so Tick drops the job.
        return true;
    }
}
