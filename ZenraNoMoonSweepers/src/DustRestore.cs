using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MoonCleaners;
using UnityEngine;

namespace ZenraNo.MoonSweepers;

// Puts dust back on cleaned ground: raises the `raw` and `data` bytes of the cleaning mask back to
// 255 (full dust) in a disc around a world point. The pages are planned as FootprintProbe plans
// them (ChunkAt for the chunks under the disc, StrokeBounds for the cell rect in each, 16384 cells
// a chunk side, page key y*64+x, index y*257+x); a page the mask lacks already holds full dust and
// is never created. Each cell is clipped to its region, so nothing is written into a neighbour
// sector or into a complete one. The verdict comes from DiscMath, and the proof is the game's own
// remaining-dust number rising after it re-evaluates the regions written.
internal static class DustRestore
{
    private const int Resolution = 16384;
    private const int PagesPerAxis = 64;
    private const int CellsPerPage = 256;
    private const int Stride = 257;
    private const int Len = Stride * Stride;   // 66049
    private const byte FullDust = 255;

    // Cells per block side; 8 blocks per page side, so a block never straddles two pages.
    // Directions are solved at the block corners and interpolated in between: over 32 cells
    // (a few centimetres) the error is far below a cell.
    private const int Block = 32;
    // Extra metres given to StrokeBounds so the rect surely holds the disc's rim cells.
    private const float MarginMetres = 0.05f;
    private const int RingPoints = 16;
    // A block corner is solved when ChunkAt's uv is within this many cells of the corner cell.
    private const double ToleranceCells = 0.01;
    // Recount.Schedule logs a region's recount for 3 s; one at a time is enough for a stream of
    // discs.
    private const float RecountEvery = 3f;
    // AddElsewhere gives up after this many discs or this much time, whichever comes first.
    private const int ElsewhereTries = 16;
    private const double ElsewhereMs = 500;
    // Directions AddElsewhere samples to find a direction on every chunk.
    private const int SeedPoints = 512;

    private static float _nextRecount;

    private static string F(double v, string f = "0.##") => v.ToString(f, CultureInfo.InvariantCulture);

    private static Vector3 Norm(Vector3 v)
    {
        float m = v.magnitude;
        return m > 1e-9f ? v / m : v;
    }

    // One chunk under the disc. Directions are written in gnomonic coordinates (a, b) around the
    // disc centre: dir = normalize(U + E1*a + E2*b).
    private sealed class ChunkPlan
    {
        internal MoonWorld.Chunk Chunk;
        internal int Id;
        internal float SeedA, SeedB;                  // a sample known to lie on this chunk
        internal double J00, J01, J10, J11;          // d(u,v)/d(a,b), for the corner solve
        internal bool HasJ;
        internal float LastA, LastB;                  // the last corner solved, a warm start
        internal int X0, Y0, X1, Y1;                  // the disc's rect in global cells
        internal MoonCleanMask Mask;
        internal readonly Dictionary<int, Node> Nodes = new Dictionary<int, Node>();
    }

    private struct Node
    {
        internal bool Ok;
        internal Vector3 Dir;
        internal int Region;
    }

    // A page as written: the arrays are fetched again after OwnData/OwnRaw, which may replace
    // them. The box collects the cells written, to be marked changed once the disc is done.
    private sealed class PageRef
    {
        internal MoonCleanMask.Page Page;
        internal Il2CppStructArray<byte> Raw, Data;
        internal bool Owned;
        internal int X0 = Stride, Y0 = Stride, X1 = -1, Y1 = -1;
    }

    private sealed class Disc
    {
        internal MoonWorld World;
        internal MoonRegions Regions;
        internal int RegionCount;
        internal float R;                 // distance of the disc centre from the moon centre
        internal Vector3 U, E1, E2;
        internal double Theta, CosTheta;  // angular radius of the disc
        internal int Region;              // -1 = any open region
        internal readonly Dictionary<int, bool> Eligible = new Dictionary<int, bool>();
        internal readonly Dictionary<int, double> Before = new Dictionary<int, double>();
        internal readonly SortedSet<int> Open = new SortedSet<int>();
        internal readonly SortedSet<int> Complete = new SortedSet<int>();
        internal readonly SortedSet<int> Written = new SortedSet<int>();
        internal readonly Dictionary<long, PageRef> Pages = new Dictionary<long, PageRef>();
        internal int Raised, AlreadyFull, Unmapped, PagesWritten;
        internal long InDiscPresent;      // disc cells lying in pages the masks hold
    }

    /// <summary>
    /// Raises every cleaned cell of the disc (diameter <paramref name="width"/> m around the world
    /// point <paramref name="centre"/>) back to full dust. <paramref name="region"/> >= 0 writes
    /// only cells of that region; -1 writes cells of any region that is not complete. True when at
    /// least one cell was raised (DiscMath.WriteVerdict); <paramref name="raised"/> is the number
    /// of cells raised. The proof, the game's remaining dust rising (DiscMath.Confirm), ends
    /// <paramref name="why"/> and is logged when it fails. On false, <paramref name="why"/> holds
    /// "no cleaning mask" when the ground was never cleaned and "nothing to restore" when no cell
    /// changed.
    /// </summary>
    internal static bool Fill(MoonWorld world, Vector3 centre, float width, int region, out int raised, out string why)
    {
        raised = 0;
        try
        {
            if (world == null) { why = "REFUSED: no MoonWorld"; return false; }
            if (!(width > 0f) || float.IsInfinity(width)) { why = "REFUSED: the disc width must be above 0 m (got " + F(width) + ")"; return false; }
            if (!Finite(centre)) { why = "REFUSED: the disc centre is not a finite position"; return false; }
            MoonRegions regions = world.Regions;
            if (regions == null) { why = "REFUSED: world.Regions is null"; return false; }

            Vector3 moon = world.transform.position;
            Vector3 rel = centre - moon;
            if (rel.magnitude <= 1f) { why = "REFUSED: the disc centre is at the moon centre"; return false; }
            Disc d = NewDisc(world, regions, rel.magnitude, rel / rel.magnitude, region);
            // Metres are taken at the centre's own distance from the moon centre, as the callers
            // plan their discs (at the camera's radius).
            float radius = width * 0.5f;
            // Arc length to angle; a disc wider than half the moon is cut to a hemisphere.
            d.Theta = Math.Min(radius / d.R, Math.PI / 2);
            d.CosTheta = Math.Cos(d.Theta);

            if (region >= d.RegionCount) { why = "REFUSED: sector " + region + " does not exist (" + d.RegionCount + " sectors)"; return false; }
            if (region >= 0 && world.IsRegionComplete(region))
            {
                why = "REFUSED: sector " + region + " is COMPLETE; a completed sector is never refilled";
                return false;
            }
            // The centre's own region is always counted, so a disc on complete ground says so.
            Eligible(d, regions.Find(d.U));

            List<ChunkPlan> plans = Plan(d, radius, out string planNote);
            if (plans.Count == 0) { why = "REFUSED: no ground chunk under the disc (" + planNote + ")"; return false; }

            int masks = 0;
            foreach (ChunkPlan p in plans) if (p.Mask != null) masks++;
            if (masks == 0)
            {
                why = "no cleaning mask: the ground under the disc was never cleaned (" + plans.Count + " chunk(s), none has a mask), so it holds its full dust";
                return false;
            }

            // Only cells on pages the masks hold can be below full; absent pages are full dust.
            // Whatever was written is marked changed, also when a page throws half-way.
            try
            {
                foreach (ChunkPlan p in plans)
                {
                    if (p.Mask == null) continue;
                    int px0 = p.X0 / CellsPerPage, px1 = p.X1 / CellsPerPage;
                    int py0 = p.Y0 / CellsPerPage, py1 = p.Y1 / CellsPerPage;
                    for (int py = py0; py <= py1; py++)
                        for (int px = px0; px <= px1; px++)
                        {
                            PageRef page = PageAt(d, p, px, py);
                            if (page != null) FillPage(d, p, px, py, page);
                        }
                }
            }
            finally { MarkChanged(d); }

            double cellsPerMetre = CellsPerMetre(d, plans);
            int discCells = (int)Math.Min(int.MaxValue, Math.Round(DiscMath.DiscCells(radius, cellsPerMetre)));
            // Absent pages are not walked, so their share is the disc's area less what the held
            // pages showed; it only feeds the message.
            int absent = (int)Math.Max(0L, Math.Min(int.MaxValue, discCells - d.InDiscPresent));
            raised = d.Raised;
            bool wrote = DiscMath.WriteVerdict(discCells, d.Raised, d.AlreadyFull, absent, d.Open.Count, d.Complete.Count, out string verdict);
            string where = "disc " + F(width) + " m at " + (region >= 0 ? "sector " + region : "open sector(s) " + Ids(d.Open))
                + (d.Unmapped > 0 ? "; " + d.Unmapped + " cell(s) could not be mapped and were left alone" : "");
            if (!wrote)
            {
                why = verdict + " [" + where + "]";
                return false;
            }

            // The game's own count, re-evaluated now; each region's before value was read (after an
            // evaluation) before the first cell of it was written.
            double before = 0, after = 0;
            foreach (int id in d.Written) before += d.Before[id];
            foreach (int id in d.Written)
            {
                try { world.EvaluateRegion(id); } catch (Exception e) { where += "; EvaluateRegion(" + id + ") " + e.GetType().Name; }
            }
            try { world.UpdateProgress(); } catch (Exception e) { where += "; UpdateProgress " + e.GetType().Name; }
            foreach (int id in d.Written) after += world.RegionRemainingDust(id);
            bool confirmed = DiscMath.Confirm(before, after, d.Raised, d.Written.Count, out string proof);
            ScheduleRecount(d, centre);

            why = verdict + " (" + d.PagesWritten + " page(s), sector(s) " + Ids(d.Written) + ") [" + where + "]; " + proof;
            if (!confirmed) Plugin.Logger?.LogWarning("dust restore: " + why);
            return true;
        }
        catch (Exception e)
        {
            why = "FAIL exception " + e.GetType().Name + ": " + e.Message;
            return false;
        }
    }

    /// <summary>
    /// Puts the disc on cleaned ground elsewhere on the moon: the pages the cleaning masks hold in
    /// sectors that are not complete, nearest to <paramref name="near"/> first, each tried at its
    /// first cleaned cell. <paramref name="why"/> says where the disc went, or why nowhere.
    /// </summary>
    internal static bool AddElsewhere(MoonWorld world, Vector3 near, float width, out string why)
    {
        try
        {
            if (world == null) { why = "no MoonWorld"; return false; }
            MoonRegions regions = world.Regions;
            if (regions == null) { why = "world.Regions is null"; return false; }
            Vector3 moon = world.transform.position;
            Vector3 rel = near - moon;
            float r = rel.magnitude;
            if (!(r > 1f)) { why = "the point is at the moon centre"; return false; }
            Vector3 nearDir = rel / r;
            var clock = Stopwatch.StartNew();

            // A direction on each chunk, from directions spread evenly over the sphere: the one
            // nearest the chunk's middle, so every page of it lies well within a hemisphere.
            var seeds = new Dictionary<int, KeyValuePair<MoonWorld.Chunk, Vector3>>();
            var offMiddle = new Dictionary<int, float>();
            Vector2 uv = default;
            for (int i = 0; i < SeedPoints; i++)
            {
                // Fibonacci sphere: even spacing without clustering at the poles.
                double y = 1.0 - (i + 0.5) * 2.0 / SeedPoints;
                double ring = Math.Sqrt(Math.Max(0.0, 1.0 - y * y));
                double phi = i * Math.PI * (3.0 - Math.Sqrt(5.0));
                Vector3 dir = new Vector3((float)(Math.Cos(phi) * ring), (float)y, (float)(Math.Sin(phi) * ring));
                MoonWorld.Chunk c = world.ChunkAt(dir * r, ref uv);
                if (c == null) continue;
                int id = world.ChunkId(c);
                float off = (uv.x - 0.5f) * (uv.x - 0.5f) + (uv.y - 0.5f) * (uv.y - 0.5f);
                if (offMiddle.TryGetValue(id, out float best) && best <= off) continue;
                offMiddle[id] = off;
                seeds[id] = new KeyValuePair<MoonWorld.Chunk, Vector3>(c, dir);
            }

            // Every page the masks hold in an open sector, by the direction of its centre cell.
            var spots = new List<Spot>();
            var complete = new Dictionary<int, bool>();
            int masks = 0;
            foreach (var seed in seeds)
            {
                MoonCleanMask mask = seed.Value.Key.cleaning;
                if (mask == null || mask.pages == null) continue;
                masks++;
                Disc d = NewDisc(world, regions, r, seed.Value.Value, -1);
                var plan = new ChunkPlan { Chunk = seed.Value.Key, Id = seed.Key, Mask = mask };
                foreach (var kv in mask.pages)
                {
                    int key = kv.Key;
                    MoonCleanMask.Page page = kv.Value;
                    if (page == null || key < 0 || key >= PagesPerAxis * PagesPerAxis) continue;
                    int px = key % PagesPerAxis, py = key / PagesPerAxis;
                    Node n = NodeAt(d, plan, px * CellsPerPage + CellsPerPage / 2, py * CellsPerPage + CellsPerPage / 2);
                    if (!n.Ok || n.Region < 0 || n.Region >= regions.Count) continue;
                    if (!complete.TryGetValue(n.Region, out bool done)) complete[n.Region] = done = world.IsRegionComplete(n.Region);
                    if (done) continue;
                    spots.Add(new Spot { Angle = Vector3.Angle(nearDir, n.Dir), Disc = d, Plan = plan, Page = page, PX = px, PY = py });
                }
            }
            if (spots.Count == 0)
            {
                why = masks == 0 ? "no cleaning mask anywhere: the moon has not been cleaned"
                                 : "no cleaned page lies in a sector that is not complete (" + masks + " chunk mask(s))";
                return false;
            }
            spots.Sort((x, y) => x.Angle.CompareTo(y.Angle));

            int tries = 0, full = 0;
            string last = "";
            foreach (Spot s in spots)
            {
                if (tries >= ElsewhereTries || clock.Elapsed.TotalMilliseconds > ElsewhereMs)
                {
                    why = "no disc fitted within " + tries + " tries in " + F(clock.Elapsed.TotalMilliseconds, "0") + " ms (" + full
                          + " page(s) already full; last: " + last + ")";
                    return false;
                }
                // A page restored earlier is held but full; only a cleaned cell makes a spot.
                if (!FirstCleaned(s.Page, out int lx, out int ly)) { full++; continue; }
                Node n = NodeAt(s.Disc, s.Plan, s.PX * CellsPerPage + lx, s.PY * CellsPerPage + ly);
                if (!n.Ok) continue;
                tries++;
                Vector3 spot = moon + n.Dir * r;
                if (Fill(world, spot, width, n.Region, out int raised, out string fillWhy))
                {
                    why = "put on sector " + n.Region + " at (" + F(spot.x, "F1") + "," + F(spot.y, "F1") + "," + F(spot.z, "F1") + "), "
                        + F(Vector3.Angle(nearDir, n.Dir), "0") + "° from the aim, " + raised + " cells raised: " + fillWhy;
                    return true;
                }
                last = "sector " + n.Region + ": " + fillWhy;
            }
            why = "no cleaned ground took the disc (" + tries + " tries, " + full + " of " + spots.Count + " page(s) already full"
                  + (last.Length > 0 ? "; last: " + last : "") + ")";
            return false;
        }
        catch (Exception e)
        {
            why = "exception " + e.GetType().Name + ": " + e.Message;
            return false;
        }
    }

    // A held page of an open sector, a candidate for AddElsewhere.
    private sealed class Spot
    {
        internal float Angle;
        internal Disc Disc;
        internal ChunkPlan Plan;
        internal MoonCleanMask.Page Page;
        internal int PX, PY;
    }

    // The first owned cell of a page below full dust, row by row.
    private static bool FirstCleaned(MoonCleanMask.Page page, out int x, out int y)
    {
        x = y = 0;
        Il2CppStructArray<byte> raw = page.raw, data = page.data;
        if (raw == null || data == null || raw.Length != Len || data.Length != Len) return false;
        for (y = 0; y < CellsPerPage; y++)
            for (x = 0; x < CellsPerPage; x++)
            {
                int idx = y * Stride + x;
                if (raw[idx] != FullDust || data[idx] != FullDust) return true;
            }
        return false;
    }

    // ------------------------------------------------------------------
    // planning

    // The chunks under the disc, found by sampling its centre and two rings, each with the
    // StrokeBounds rect of the disc in global cells and its cleaning mask (null = never cleaned).
    private static List<ChunkPlan> Plan(Disc d, float radius, out string note)
    {
        var plans = new List<ChunkPlan>();
        var byId = new Dictionary<int, ChunkPlan>();
        int missed = 0;
        float rim = Mathf.Tan((float)Math.Min(1.5, (radius + MarginMetres) / d.R));
        for (int i = -1; i < 2 * RingPoints; i++)
        {
            float a = 0f, b = 0f;
            if (i >= 0)
            {
                // The first ring at half the radius, the second on the rim.
                float ring = i < RingPoints ? rim * 0.5f : rim;
                double th = (i % RingPoints) * 2.0 * Math.PI / RingPoints;
                a = (float)Math.Cos(th) * ring;
                b = (float)Math.Sin(th) * ring;
            }
            Vector2 uv = default;
            MoonWorld.Chunk c = d.World.ChunkAt(Dir(d, a, b) * d.R, ref uv);
            if (c == null) { missed++; continue; }
            int id = d.World.ChunkId(c);
            if (byId.ContainsKey(id)) continue;
            var p = new ChunkPlan { Chunk = c, Id = id, SeedA = a, SeedB = b, LastA = a, LastB = b };
            byId[id] = p;
        }

        Rect rect = default;
        foreach (ChunkPlan p in byId.Values)
        {
            if (!d.World.StrokeBounds(p.Chunk, d.U, d.U, radius + MarginMetres, ref rect)) continue;
            if (!(rect.width > 0f) || !(rect.height > 0f)) continue;
            p.X0 = Clamp((int)Math.Floor(rect.x * Resolution), 0, Resolution - 1);
            p.Y0 = Clamp((int)Math.Floor(rect.y * Resolution), 0, Resolution - 1);
            p.X1 = Clamp((int)Math.Ceiling((rect.x + rect.width) * Resolution), 0, Resolution - 1);
            p.Y1 = Clamp((int)Math.Ceiling((rect.y + rect.height) * Resolution), 0, Resolution - 1);
            MoonCleanMask mask = p.Chunk.cleaning;
            p.Mask = mask != null && mask.pages != null ? mask : null;
            plans.Add(p);
        }
        note = byId.Count + " chunk(s) sampled, " + plans.Count + " touched by the disc, " + missed + " sample(s) off every chunk";
        return plans;
    }

    // Cells per metre at the disc centre, from the Jacobian at the first sample that lies on a
    // planned chunk (the centre itself, unless it is off every chunk), as an area scale; or from
    // the StrokeBounds rect when no Jacobian can be taken.
    private static double CellsPerMetre(Disc d, List<ChunkPlan> plans)
    {
        foreach (ChunkPlan p in plans)
        {
            if (!TryJacobian(d, p, p.SeedA, p.SeedB)) continue;
            double det = Math.Abs(p.J00 * p.J11 - p.J01 * p.J10);
            // One gnomonic unit near the centre is R metres.
            if (det > 0) return Math.Sqrt(det) * Resolution / d.R;
        }
        ChunkPlan q = plans[0];
        double span = Math.Max(q.X1 - q.X0, q.Y1 - q.Y0);
        return span / (2.0 * d.Theta * d.R);
    }

    // A disc around the direction u at distance r from the moon centre; Fill sets its size.
    private static Disc NewDisc(MoonWorld world, MoonRegions regions, float r, Vector3 u, int region)
    {
        Disc d = new Disc { World = world, Regions = regions, RegionCount = regions.Count, Region = region, R = r, U = u };
        // The helper axis switches near the poles, where a cross product with up would vanish.
        d.E1 = Norm(Vector3.Cross(u, Mathf.Abs(u.y) < 0.9f ? Vector3.up : Vector3.right));
        d.E2 = Norm(Vector3.Cross(u, d.E1));
        return d;
    }

    private static string Ids(SortedSet<int> ids) => ids.Count == 0 ? "none" : string.Join(",", ids);

    private static int Clamp(int v, int lo, int hi) { return v < lo ? lo : (v > hi ? hi : v); }

    private static bool Finite(Vector3 v)
        => !float.IsNaN(v.x) && !float.IsNaN(v.y) && !float.IsNaN(v.z)
           && !float.IsInfinity(v.x) && !float.IsInfinity(v.y) && !float.IsInfinity(v.z);

    private static Vector3 Dir(Disc d, float a, float b) => Norm(d.U + d.E1 * a + d.E2 * b);

    // ------------------------------------------------------------------
    // regions

    // Whether cells of this region may be written. The first time a region is met it is
    // evaluated, so its completion and remaining dust are fresh (a stroke just before would
    // otherwise still be missing from the cached number), and its remaining dust is read before
    // any of its cells is written.
    private static bool Eligible(Disc d, int id)
    {
        if (d.Eligible.TryGetValue(id, out bool ok)) return ok;
        ok = false;
        if (id >= 0 && id < d.RegionCount && (d.Region < 0 || id == d.Region))
        {
            try { d.World.EvaluateRegion(id); } catch { }
            if (d.World.IsRegionComplete(id)) d.Complete.Add(id);
            else
            {
                ok = true;
                d.Open.Add(id);
                d.Before[id] = d.World.RegionRemainingDust(id);
            }
        }
        d.Eligible[id] = ok;
        return ok;
    }

    // ------------------------------------------------------------------
    // cell -> direction
    //
    // The game maps a direction to a chunk cell (ChunkAt) but not back. A block corner's direction
    // is found by solving ChunkAt(dir) = the corner cell's uv for (a, b), with Newton steps on a
    // Jacobian taken by finite differences and halved while a step does not help.

    private static bool UvAt(Disc d, ChunkPlan p, float a, float b, out Vector2 uv)
    {
        uv = default;
        MoonWorld.Chunk c = d.World.ChunkAt(Dir(d, a, b) * d.R, ref uv);
        return c != null && d.World.ChunkId(c) == p.Id;
    }

    private static bool TryJacobian(Disc d, ChunkPlan p, float a, float b)
    {
        if (!UvAt(d, p, a, b, out Vector2 uv0)) return false;
        // A few cells at the moon's surface; the step flips when it would leave the chunk.
        float h = Math.Max(1e-5f, 1f / (Resolution * 0.25f));
        if (!Partial(d, p, a, b, h, 0f, uv0, out double du_a, out double dv_a)) return false;
        if (!Partial(d, p, a, b, 0f, h, uv0, out double du_b, out double dv_b)) return false;
        double det = du_a * dv_b - du_b * dv_a;
        if (!(Math.Abs(det) > 1e-18)) return false;
        p.J00 = du_a; p.J01 = du_b; p.J10 = dv_a; p.J11 = dv_b;
        p.HasJ = true;
        return true;
    }

    private static bool Partial(Disc d, ChunkPlan p, float a, float b, float ha, float hb, Vector2 uv0, out double du, out double dv)
    {
        du = dv = 0;
        float s = 1f;
        if (!UvAt(d, p, a + ha, b + hb, out Vector2 uv))
        {
            s = -1f;
            if (!UvAt(d, p, a - ha, b - hb, out uv)) return false;
        }
        float step = (ha + hb) * s;
        du = (uv.x - uv0.x) / (double)step;
        dv = (uv.y - uv0.y) / (double)step;
        return true;
    }

    private static Node NodeAt(Disc d, ChunkPlan p, int cx, int cy)
    {
        int key = cy * Resolution + cx;
        if (p.Nodes.TryGetValue(key, out Node node)) return node;
        node = Solve(d, p, cx, cy);
        p.Nodes[key] = node;
        return node;
    }

    private static Node Solve(Disc d, ChunkPlan p, int cx, int cy)
    {
        Node node = default;
        if (!p.HasJ && !TryJacobian(d, p, p.SeedA, p.SeedB)) return node;
        double tu = (cx + 0.5) / Resolution, tv = (cy + 0.5) / Resolution;
        double tol = ToleranceCells / Resolution;
        float a = p.LastA, b = p.LastB;
        if (!UvAt(d, p, a, b, out Vector2 uv))
        {
            a = p.SeedA; b = p.SeedB;
            if (!UvAt(d, p, a, b, out uv)) return node;
        }
        double ru = tu - uv.x, rv = tv - uv.y;
        for (int it = 0; it < 24; it++)
        {
            if (Math.Abs(ru) < tol && Math.Abs(rv) < tol)
            {
                p.LastA = a; p.LastB = b;
                node.Ok = true;
                node.Dir = Dir(d, a, b);
                node.Region = d.Regions.Find(node.Dir);
                return node;
            }
            double det = p.J00 * p.J11 - p.J01 * p.J10;
            double sa = (p.J11 * ru - p.J01 * rv) / det;
            double sb = (-p.J10 * ru + p.J00 * rv) / det;
            double err = ru * ru + rv * rv;
            bool moved = false;
            for (int half = 0; half < 8; half++, sa *= 0.5, sb *= 0.5)
            {
                float na = (float)(a + sa), nb = (float)(b + sb);
                if (!UvAt(d, p, na, nb, out Vector2 nuv)) continue;
                double nru = tu - nuv.x, nrv = tv - nuv.y;
                if (nru * nru + nrv * nrv >= err) continue;
                a = na; b = nb; ru = nru; rv = nrv;
                moved = true;
                break;
            }
            // A step that does not help means the Jacobian is stale here: take it afresh.
            if (!moved && !TryJacobian(d, p, a, b)) return node;
        }
        return node;
    }

    // ------------------------------------------------------------------
    // writing

    private static PageRef PageAt(Disc d, ChunkPlan p, int px, int py)
    {
        if (px < 0 || py < 0 || px >= PagesPerAxis || py >= PagesPerAxis || p.Mask == null) return null;
        int key = py * PagesPerAxis + px;
        long slot = ((long)p.Id << 32) | (uint)key;
        if (d.Pages.TryGetValue(slot, out PageRef pr)) return pr;
        pr = null;
        if (p.Mask.pages.TryGetValue(key, out MoonCleanMask.Page page) && page != null
            && page.raw != null && page.data != null && page.raw.Length == Len && page.data.Length == Len)
            pr = new PageRef { Page = page, Raw = page.raw, Data = page.data };
        d.Pages[slot] = pr;
        return pr;
    }

    // Un-shares a page before its first write (SHARE CONTRACT: a shared array belongs to someone
    // else too), then fetches the arrays again.
    private static void Own(Disc d, PageRef pr)
    {
        if (pr.Owned) return;
        pr.Page.OwnData();
        pr.Page.OwnRaw();
        pr.Raw = pr.Page.raw;
        pr.Data = pr.Page.data;
        pr.Owned = true;
        d.PagesWritten++;
    }

    // Raises one stored byte pair to full dust. False if it was full.
    private static bool Raise(Disc d, PageRef pr, int x, int y)
    {
        int idx = y * Stride + x;
        if (pr.Raw[idx] == FullDust && pr.Data[idx] == FullDust) return false;
        Own(d, pr);
        pr.Raw[idx] = FullDust;
        pr.Data[idx] = FullDust;
        if (x < pr.X0) pr.X0 = x;
        if (x > pr.X1) pr.X1 = x;
        if (y < pr.Y0) pr.Y0 = y;
        if (y > pr.Y1) pr.Y1 = y;
        return true;
    }

    // Page.Changed grows the page's change box to hold a cell (and has the game count the page
    // again); marking the two far corners of the cells written gives the box a call per cell
    // would, without a call per cell.
    private static void MarkChanged(Disc d)
    {
        foreach (PageRef pr in d.Pages.Values)
        {
            if (pr == null || pr.X1 < 0) continue;
            pr.Page.Changed(pr.X0, pr.Y0);
            pr.Page.Changed(pr.X1, pr.Y1);
        }
    }

    // The 257th column and row of a page mirror the first column and row of its right and lower
    // neighbours, so a write to column 0 or row 0 is repeated in the left, upper and upper-left
    // pages of the same chunk. An absent neighbour already holds 255.
    private static void Mirror(Disc d, ChunkPlan p, int px, int py, int lx, int ly)
    {
        if (lx == 0 && px > 0)
        {
            PageRef left = PageAt(d, p, px - 1, py);
            if (left != null) Raise(d, left, CellsPerPage, ly);
        }
        if (ly == 0 && py > 0)
        {
            PageRef up = PageAt(d, p, px, py - 1);
            if (up != null) Raise(d, up, lx, CellsPerPage);
        }
        if (lx == 0 && ly == 0 && px > 0 && py > 0)
        {
            PageRef corner = PageAt(d, p, px - 1, py - 1);
            if (corner != null) Raise(d, corner, CellsPerPage, CellsPerPage);
        }
    }

    // Walks the page's part of the rect block by block. Block corners come from the solve; cells
    // in between are interpolated, tested against the disc and, where the corners disagree on the
    // region, looked up cell by cell.
    private static void FillPage(Disc d, ChunkPlan p, int px, int py, PageRef page)
    {
        int gx0 = Math.Max(p.X0, px * CellsPerPage), gx1 = Math.Min(p.X1, px * CellsPerPage + CellsPerPage - 1);
        int gy0 = Math.Max(p.Y0, py * CellsPerPage), gy1 = Math.Min(p.Y1, py * CellsPerPage + CellsPerPage - 1);
        if (gx0 > gx1 || gy0 > gy1) return;
        double cos2 = d.CosTheta * d.CosTheta;
        int lastWritten = -1;
        for (int by = gy0 / Block; by <= gy1 / Block; by++)
        {
            int ny0 = by * Block, ny1 = Math.Min(ny0 + Block, Resolution - 1);
            int cy0 = Math.Max(gy0, ny0), cy1 = Math.Min(gy1, ny0 + Block - 1);
            for (int bx = gx0 / Block; bx <= gx1 / Block; bx++)
            {
                int nx0 = bx * Block, nx1 = Math.Min(nx0 + Block, Resolution - 1);
                int cx0 = Math.Max(gx0, nx0), cx1 = Math.Min(gx1, nx0 + Block - 1);
                int cells = (cx1 - cx0 + 1) * (cy1 - cy0 + 1);
                Node n00 = NodeAt(d, p, nx0, ny0), n10 = NodeAt(d, p, nx1, ny0);
                Node n01 = NodeAt(d, p, nx0, ny1), n11 = NodeAt(d, p, nx1, ny1);
                if (!n00.Ok || !n10.Ok || !n01.Ok || !n11.Ok) { d.Unmapped += cells; continue; }

                // The block's angular reach: clearly outside, clearly inside, or cut by the rim.
                Vector3 mid = Norm(n00.Dir + n10.Dir + n01.Dir + n11.Dir);
                double reach = 0;
                reach = Math.Max(reach, Angle(mid, n00.Dir)); reach = Math.Max(reach, Angle(mid, n10.Dir));
                reach = Math.Max(reach, Angle(mid, n01.Dir)); reach = Math.Max(reach, Angle(mid, n11.Dir));
                double off = Angle(mid, d.U);
                if (off - reach > d.Theta) continue;
                bool inside = off + reach <= d.Theta;

                bool uniform = n00.Region == n10.Region && n00.Region == n01.Region && n00.Region == n11.Region;
                bool uniformOk = uniform && Eligible(d, n00.Region);
                if (uniform && !uniformOk && inside) { d.InDiscPresent += cells; continue; }

                // Plain floats in the cell loop: it runs millions of times per disc.
                float sx = 1f / Math.Max(1, nx1 - nx0), sy = 1f / Math.Max(1, ny1 - ny0);
                float ux = d.U.x, uy = d.U.y, uz = d.U.z;
                Il2CppStructArray<byte> raw = page.Raw, data = page.Data;
                for (int gy = cy0; gy <= cy1; gy++)
                {
                    float ty = (gy - ny0) * sy;
                    Vector3 left = n00.Dir + (n01.Dir - n00.Dir) * ty;
                    Vector3 right = n10.Dir + (n11.Dir - n10.Dir) * ty;
                    float lx0 = left.x, ly0 = left.y, lz0 = left.z;
                    float stx = (right.x - lx0) * sx, sty = (right.y - ly0) * sx, stz = (right.z - lz0) * sx;
                    int ly = gy - py * CellsPerPage;
                    int row = ly * Stride - px * CellsPerPage;
                    for (int gx = cx0; gx <= cx1; gx++)
                    {
                        int k = gx - nx0;
                        float vx = lx0 + stx * k, vy = ly0 + sty * k, vz = lz0 + stz * k;
                        if (!inside)
                        {
                            // dot >= cos * |v|, squared (cos >= 0: the disc is at most a hemisphere).
                            double dot = (double)vx * ux + (double)vy * uy + (double)vz * uz;
                            if (dot < 0 || dot * dot < cos2 * ((double)vx * vx + (double)vy * vy + (double)vz * vz)) continue;
                        }
                        d.InDiscPresent++;
                        int reg = n00.Region;
                        if (uniform) { if (!uniformOk) continue; }
                        else
                        {
                            reg = d.Regions.Find(Norm(new Vector3(vx, vy, vz)));
                            if (!Eligible(d, reg)) continue;
                        }
                        int idx = row + gx;
                        if (raw[idx] == FullDust && data[idx] == FullDust) { d.AlreadyFull++; continue; }
                        int lx = gx - px * CellsPerPage;
                        Raise(d, page, lx, ly);
                        // The first write may have replaced the page's arrays with its own copies.
                        raw = page.Raw; data = page.Data;
                        d.Raised++;
                        if (reg != lastWritten) { d.Written.Add(reg); lastWritten = reg; }
                        Mirror(d, p, px, py, lx, ly);
                    }
                }
            }
        }
    }

    private static double Angle(Vector3 x, Vector3 y)
    {
        double dot = (double)x.x * y.x + (double)x.y * y.y + (double)x.z * y.z;
        return Math.Acos(Math.Max(-1.0, Math.Min(1.0, dot)));
    }

    // Lets the game's own recount show over the next seconds, as after a fault sweep. At most one
    // at a time, since a refill writes a disc every fraction of a second.
    private static void ScheduleRecount(Disc d, Vector3 centre)
    {
        float now = Time.realtimeSinceStartup;
        if (now < _nextRecount || d.Written.Count == 0) return;
        _nextRecount = now + RecountEvery;
        var ids = new List<int>(d.Written);
        var points = new List<Vector3>(ids.Count);
        foreach (int id in ids) points.Add(centre);
        try { Recount.Schedule(d.World, ids, points); }
        catch (Exception e) { Plugin.Logger?.LogWarning("dust restore: recount not scheduled: " + e.GetType().Name + ": " + e.Message); }
    }
}
