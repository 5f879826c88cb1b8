using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using MoonCleaners;
using UnityEngine;

namespace ZenraNo.MoonSweepers
{
    /// <summary>
    /// After a fault sweep restores the starting state, this re-evaluates the swept regions a few
    /// times over the following seconds and logs each region's remaining dust, so the recount can
    /// be seen. Jobs are dropped once their world is gone.
    /// </summary>
    internal static class Recount
    {
        /// <summary>One sweep's verification steps, in seconds after the restore.</summary>
        private static readonly float[] Steps = { 0f, 0.5f, 1.5f, 3f };

        /// <summary>Verifications in flight, stepped from <see cref="Tick"/>.</summary>
        private static readonly List<Job> _jobs = new List<Job>();

        /// <summary>
        /// Ids[i], Points[i] and Start[i] describe the same region; Due[n] is the time for
        /// Steps[n].
        /// </summary>
        private sealed class Job { public MoonWorld World; public List<int> Ids; public List<Vector3> Points; public List<double> Start; public float[] Due; public int Next; }

        internal static void Schedule(MoonWorld world, List<int> ids, List<Vector3> points)
        {
            if (ids.Count == 0) return;
            // The lists are copied so later changes to the caller's lists cannot alter a running
            // job.
            var job = new Job { World = world, Ids = new List<int>(ids), Points = new List<Vector3>(points), Start = new List<double>(), Due = new float[Steps.Length] };
            // Read before any step runs, as the baseline each log line shows.
            foreach (int id in ids) job.Start.Add(world.RegionRemainingDust(id));
            float now = Time.realtimeSinceStartup;
            // Absolute realtime, unaffected by Time.timeScale: scheduled at 100 they fall at 100,
            // 100.5, 101.5 and 103.
            for (int n = 0; n < Steps.Length; n++) job.Due[n] = now + Steps[n];
            _jobs.Add(job);
            Step(job, 0); // the first step runs immediately
            job.Next = 1;
        }

        internal static void Tick()
        {
            if (_jobs.Count == 0) return;
            float now = Time.realtimeSinceStartup;
            // Backwards so RemoveAt does not skip the next job.
            for (int i = _jobs.Count - 1; i >= 0; i--)
            {
                var job = _jobs[i];
                if (job.World == null) { _jobs.RemoveAt(i); continue; } // session ended mid-recount
                // Catches up on every overdue step in one tick, so a long frame does not push the
                // later steps back.
                while (job.Next < Steps.Length && now >= job.Due[job.Next])
                {
                    try { Step(job, job.Next); }
                    catch (Exception ex) { Plugin.Logger?.LogWarning("recount: " + ex.GetType().Name + ": " + ex.Message); }
                    // Advances even when a step throws, so a faulting step is not retried.
                    job.Next++;
                }
                if (job.Next >= Steps.Length) _jobs.RemoveAt(i);
            }
        }

        private static void Step(Job j, int n)
        {
            var sb = new StringBuilder("recount +" + Steps[n].ToString("0.0", CultureInfo.InvariantCulture) + " s:");
            for (int i = 0; i < j.Ids.Count; i++)
            {
                int id = j.Ids[i];
                double before = j.World.RegionRemainingDust(id);
                // With the four entries of Steps, checks are queued only at +0.5 s and +1.5 s; the
                // first and last steps only re-evaluate.
                try { if (n > 0 && n < 3) j.World.QueueRegionChecks(j.Points[i], j.Points[i], 12f); } catch { } // middle steps only
                try { j.World.EvaluateRegion(id); } catch (Exception ex) { sb.Append(" [Evaluate " + ex.GetType().Name + "]"); }
                double after = j.World.RegionRemainingDust(id);
                sb.Append(' ').Append(id).Append(' ').Append(before.ToString("F2", CultureInfo.InvariantCulture))
                    .Append("->").Append(after.ToString("F2", CultureInfo.InvariantCulture))
                    .Append(" (start ").Append(j.Start[i].ToString("F2", CultureInfo.InvariantCulture)).Append(')');
            }
            try { j.World.UpdateProgress(); } catch (Exception ex) { sb.Append(" [UpdateProgress " + ex.GetType().Name + "]"); }
            MoonProgress.Watch(j.Ids);
            Plugin.Logger?.LogInfo(sb.ToString());
        }
    }
}
