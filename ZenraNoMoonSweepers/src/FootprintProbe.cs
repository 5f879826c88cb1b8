/*
 * Records and compares the cleaning-mask state around one cleaning stroke, and only reads game
 * state. Take samples the target and a ring of 16 points to find the chunks involved. It turns
 * each chunk's StrokeBounds uv rect into global cell rects and a list of page keys, capped at 32
 * pages over all chunks, then copies the planned pages' data and raw grids. TakeAgain rebuilds the
 * same plan in the same chunk order and copies the pages again. Report pairs the two captures
 * chunk by chunk and page by page, tallies the changes, checks coverage and border mirrors, logs
 * at most 60 lines and returns a one-line summary. The expected order is Take, the stroke,
 * TakeAgain(before), then Report(before, after).
 */
using System.Collections.Generic;
using System.Text;
using BepInEx.Logging;
using MoonCleaners;
using UnityEngine;
 
namespace ZenraNo.MoonSweepers
{
    /// <summary>
    /// Diagnostic probe for a cleaning stroke. It copies the `data` and `raw`
    /// grids of the mask pages around the stroke before and after it, then
    /// compares the copies and writes the findings to the log. Read only:
    /// nothing is written into the game.
    /// </summary>
    internal static class FootprintProbe
    {
        // 257 values per 256 cells, page index = y*64+x.
        private const int    Resolution   = 16384;
        /// <summary>
        /// A chunk is 64 pages per axis of 256 cells each, so Resolution is 64*256 = 16384 cells
        /// per axis and global cell indices run from 0 to 16383.
        /// </summary>
        private const int    PagesPerAxis = 64;
        private const int    CellsPerPage = 256;
        /// <summary>
        /// Each page row stores 257 values, the 256 owned cells plus one extra column, and there
        /// are 257 such rows, so a cell is at index y*257+x.
        /// </summary>
        private const int    Stride       = 257;
        private const int    Len          = Stride * Stride;   // 66049
        // Margin around the stroke, in METRES.
        private const float  MarginMetres = 0.35f;
        /// <summary>
        /// Added on every side of the core cell rect to form the plan rect, independent of
        /// MarginMetres, which widens StrokeBounds in metres instead.
        /// </summary>
        private const int    MarginCells  = 3;              // cells margin
        // Ring points around the target, at PadSafe + 0.15 m.
        private const int    RingPoints      = 16;
        /// <summary>
        /// PagesPlanned counts across all chunks of one capture, so this limits the whole plan, not
        /// each chunk.
        /// </summary>
        private const int    MaxPagesTotal   = 32;          // safety cap over all chunks

        // 255 in both grids: the baseline assumed for a page that is absent
        // from the mask.
        private static readonly byte[] Full = MakeFull();

        private static byte[] MakeFull()
        {
            byte[] a = new byte[Len];
            for (int i = 0; i < Len; i++) a[i] = 255;
            return a;
        }

        // ------------------------------------------------------------------
        // Capture
        // ------------------------------------------------------------------

        internal sealed class PageCopy
        {
            /// <summary>
            /// Null when the game array was null or not 66049 long; Report then skips the page and
            /// marks coverage as a problem.
            /// </summary>
            internal byte[] Data;   // `data` grid copy
            internal byte[] Raw;    // `raw`  grid copy
            internal string Flags;  // dirty flags and the changed rect (debug)
        }

        /// <summary>
        /// One per distinct chunk found under the target or the ring. Take fills the plan fields
        /// and Keys, Snapshot fills MaskPresent, PagesCount and Pages.
        /// </summary>
        internal sealed class ChunkPlan
        {
            internal MoonWorld.Chunk Chunk;
            internal int Id;
            internal int Face;
            internal int CX;
            internal int CY;
            internal bool Hit;          // StrokeBounds returned true
            internal Rect Uv;
            /// <summary>
            /// Inclusive global cell indices, each clamped to 0..16383; they stay 0 when the chunk
            /// had no hit or an empty uv rect.
            /// </summary>
            internal int CoreX0, CoreY0, CoreX1, CoreY1;   // stroke bounds in global cells
            internal int PlanX0, PlanY0, PlanX1, PlanY1;   // capture rect, margin included
            internal bool MaskPresent;
            /// <summary>
            /// Key is py*64+px; for example page column 3, row 2 gives 2*64+3 = 131.
            /// </summary>
            internal readonly List<int> Keys = new List<int>();        // planned pages
            internal int PagesCount = -1;                              // mask.pages.Count, -1 = no mask
            /// <summary>
            /// Holds an entry only for planned keys whose page existed in the mask at snapshot
            /// time; a missing key is what Report treats as an absent page.
            /// </summary>
            internal readonly Dictionary<int, PageCopy> Pages = new Dictionary<int, PageCopy>();
        }

        /// <summary>
        /// The -1 and NaN defaults mark values that were never read. Ok becomes true only after
        /// every read in ReadRegion succeeded.
        /// </summary>
        internal sealed class RegionInfo
        {
            internal bool Ok;
            internal string Note;
            internal int Id = -1;
            internal int Total = -1;
            internal bool Complete;
            internal float Remaining = float.NaN;
            internal float Initial = float.NaN;
            internal int CompletedCount = -1;
            internal int TouchedCount = -1;
        }

        internal sealed class Capture
        {
            internal float Width;
            internal float Pad;
            internal float PadSafe;
            internal float RingRadius;
            internal Vector3 Dir;       // moon centre towards the target
            internal readonly List<ChunkPlan> Chunks = new List<ChunkPlan>();
            internal readonly List<string> Notes = new List<string>();
            internal RegionInfo Region;
            /// <summary>
            /// TakeAgain copies this count rather than recounting, so both captures report the same
            /// planned total.
            /// </summary>
            internal int PagesPlanned;
        }

        /// <summary>
        /// Builds the plan from the target point and a stroke width, reads the region, then
        /// snapshots the planned pages. The returned capture is later passed to TakeAgain and
        /// Report.
        /// </summary>
        internal static Capture Take(MoonWorld world, Vector3 point, float widthMetres)
        {
            Capture cap = new Capture();
            cap.Width    = widthMetres;
            // The width is clamped to [0.3, 12] m and halved. For example, width 2 gives pad 1,
            // padSafe 1.35 and ring radius 1.5. Width 0.1 gives pad 0.15, and width 30 gives pad
            // 6.
            cap.Pad      = Mathf.Min(12f, Mathf.Max(0.3f, widthMetres)) * 0.5f;
            cap.PadSafe  = cap.Pad + MarginMetres;
            cap.RingRadius = cap.PadSafe + 0.15f;

            // The offset and length are computed relative to the moon's transform position, so the
            // direction is independent of where the moon sits in the scene.
            Vector3 centre = world.transform.position;
            Vector3 outward = new Vector3(point.x - centre.x, point.y - centre.y, point.z - centre.z);
            float len = (float)System.Math.Sqrt(outward.x * outward.x + outward.y * outward.y + outward.z * outward.z);
            // The negated test also catches a NaN length. It returns before any chunk or region is
            // read, so Chunks stays empty and Region stays null.
            if (!(len > 1e-6f))
            {
                cap.Notes.Add("target is at the moon centre");
                return cap;
            }
            Vector3 dir = new Vector3(outward.x / len, outward.y / len, outward.z / len);
            cap.Dir = dir;

            // Ring axes from the camera; world axes when there is no main camera.
            Transform cam = Camera.main != null ? Camera.main.transform : null;
            // The ring offsets use these two vectors as axes, so the ring's orientation follows
            // the camera, not the surface.
            Vector3 right = cam != null ? cam.right : new Vector3(1f, 0f, 0f);
            Vector3 forward = cam != null ? cam.forward : new Vector3(0f, 0f, 1f);

            // Keyed by ChunkId, so a chunk hit by several sample points is planned only once.
            Dictionary<int, MoonWorld.Chunk> chunks = new Dictionary<int, MoonWorld.Chunk>();
            Vector2 chunkUv = default;
            // The index -1 samples the target itself, and 0..15 sample the ring, so 17 points are
            // tested in all.
            for (int i = -1; i < RingPoints; i++)
            {
                Vector3 p = point;
                if (i >= 0)
                {
                    // The angle step is 2π/16, which is 22.5°. For example, i = 4 gives θ = π/2,
                    // cos 0 and sin 1, so p is the point moved RingRadius along forward.
                    double th = i * 2.0 * System.Math.PI / RingPoints;
                    float cos = (float)System.Math.Cos(th) * cap.RingRadius;
                    float sin = (float)System.Math.Sin(th) * cap.RingRadius;
                    p = new Vector3(point.x + right.x * cos + forward.x * sin,
                                    point.y + right.y * cos + forward.y * sin,
                                    point.z + right.z * cos + forward.z * sin);
                }
                // ChunkAt is given the sample position relative to the moon centre, matching how
                // dir was built.
                MoonWorld.Chunk c = world.ChunkAt(new Vector3(p.x - centre.x, p.y - centre.y, p.z - centre.z), ref chunkUv);
                // A sample with no chunk adds a note and does not stop the capture.
                if (c == null) { cap.Notes.Add("ring point " + i + ": no chunk"); continue; }
                int id = world.ChunkId(c);
                if (!chunks.ContainsKey(id)) chunks[id] = c;
            }

            // One Rect is reused across chunks through ref; plan.Uv takes a copy of the struct
            // right after each call.
            Rect uv = default;
            foreach (KeyValuePair<int, MoonWorld.Chunk> kv in chunks)
            {
                MoonWorld.Chunk c = kv.Value;
                ChunkPlan plan = new ChunkPlan();
                plan.Chunk = c; plan.Id = kv.Key; plan.Face = c.face; plan.CX = c.x; plan.CY = c.y;

                // The same unit direction is passed as both stroke ends, widened by PadSafe, so
                // the bounds cover a single dab at the target.
                plan.Hit = world.StrokeBounds(c, dir, dir, cap.PadSafe, ref uv);
                plan.Uv = uv;
                // A hit with a zero-width or zero-height rect still adds the plan but gives it no
                // page keys.
                if (plan.Hit && uv.width > 0f && uv.height > 0f)
                {
                    // Floor on the start and Ceiling on the end widen the rect to whole cells. For
                    // example, uv.x 0.5 and width 0.0001 give x0 = 8192 and x1 = ceil(8193.64) =
                    // 8194.
                    plan.CoreX0 = Clamp((int)System.Math.Floor(uv.x * Resolution), 0, Resolution - 1);
                    plan.CoreY0 = Clamp((int)System.Math.Floor(uv.y * Resolution), 0, Resolution - 1);
                    plan.CoreX1 = Clamp((int)System.Math.Ceiling((uv.x + uv.width) * Resolution), 0, Resolution - 1);
                    plan.CoreY1 = Clamp((int)System.Math.Ceiling((uv.y + uv.height) * Resolution), 0, Resolution - 1);
                    // With that example, the 3-cell margin gives plan cells 8189..8197, clamped at
                    // the chunk edges.
                    plan.PlanX0 = Clamp(plan.CoreX0 - MarginCells, 0, Resolution - 1);
                    plan.PlanY0 = Clamp(plan.CoreY0 - MarginCells, 0, Resolution - 1);
                    plan.PlanX1 = Clamp(plan.CoreX1 + MarginCells, 0, Resolution - 1);
                    plan.PlanY1 = Clamp(plan.CoreY1 + MarginCells, 0, Resolution - 1);

                    // Pages touched by the plan rect, plus one cell past its end
                    // so the neighbouring page is planned as well.
                    int px0 = plan.PlanX0 / CellsPerPage;
                    // Continuing the example, px0 = 8189/256 = 31 and px1 = min(63, 8198/256) =
                    // 32, so two page columns are planned.
                    int px1 = System.Math.Min(PagesPerAxis - 1, (plan.PlanX1 + 1) / CellsPerPage);
                    int py0 = plan.PlanY0 / CellsPerPage;
                    int py1 = System.Math.Min(PagesPerAxis - 1, (plan.PlanY1 + 1) / CellsPerPage);
                    for (int py = py0; py <= py1; py++)
                        for (int px = px0; px <= px1; px++)
                        {
                            // break leaves only the px loop; each later row and chunk re-enters
                            // the loop and hits the same test at once.
                            if (cap.PagesPlanned >= MaxPagesTotal)
                            {
                                // Later rows and chunks stop here too; the note is made once.
                                string full = "page limit " + MaxPagesTotal + " reached: plan truncated";
                                if (!cap.Notes.Contains(full)) cap.Notes.Add(full);
                                break;
                            }
                            plan.Keys.Add(py * PagesPerAxis + px);
                            cap.PagesPlanned++;
                        }
                }
                cap.Chunks.Add(plan);
            }

            // The region is looked up with the unit direction, not the world-space point.
            cap.Region = ReadRegion(world, dir);
            // The pages are copied only after every chunk's keys are planned, so the cap has
            // already been applied.
            Snapshot(cap);
            return cap;
        }

        // Captures the same plan again (after the stroke).
        internal static Capture TakeAgain(MoonWorld world, Capture planned)
        {
            // Only plan parameters are carried over. Notes, MaskPresent, PagesCount and Pages come
            // fresh from this capture's ReadRegion and Snapshot.
            Capture cap = new Capture();
            cap.Width = planned.Width;
            cap.Pad = planned.Pad;
            cap.PadSafe = planned.PadSafe;
            cap.RingRadius = planned.RingRadius;
            cap.Dir = planned.Dir;
            cap.PagesPlanned = planned.PagesPlanned;
            // The chunk order is kept, because Report pairs before.Chunks[i] with after.Chunks[i].
            foreach (ChunkPlan src in planned.Chunks)
            {
                ChunkPlan plan = new ChunkPlan();
                // The same Chunk object is kept, so Snapshot reads that chunk's mask as it stands
                // after the stroke.
                plan.Chunk = src.Chunk; plan.Id = src.Id; plan.Face = src.Face; plan.CX = src.CX; plan.CY = src.CY;
                plan.Hit = src.Hit; plan.Uv = src.Uv;
                plan.CoreX0 = src.CoreX0; plan.CoreY0 = src.CoreY0; plan.CoreX1 = src.CoreX1; plan.CoreY1 = src.CoreY1;
                plan.PlanX0 = src.PlanX0; plan.PlanY0 = src.PlanY0; plan.PlanX1 = src.PlanX1; plan.PlanY1 = src.PlanY1;
                plan.Keys.AddRange(src.Keys);
                cap.Chunks.Add(plan);
            }
            cap.Region = ReadRegion(world, cap.Dir);
            Snapshot(cap);
            return cap;
        }

        /// <summary>
        /// Inclusive at both ends.
        /// </summary>
        private static int Clamp(int v, int lo, int hi) { return v < lo ? lo : (v > hi ? hi : v); }

        /// <summary>
        /// Copies each chunk's planned pages that exist in the mask. A chunk with no mask or no
        /// page dictionary keeps MaskPresent false and PagesCount -1, and gets no copies.
        /// </summary>
        private static void Snapshot(Capture cap)
        {
            foreach (ChunkPlan plan in cap.Chunks)
            {
                MoonCleanMask mask = plan.Chunk.cleaning;
                plan.MaskPresent = mask != null && mask.pages != null;
                if (!plan.MaskPresent) continue;
                plan.PagesCount = mask.pages.Count;
                foreach (int key in plan.Keys)
                {
                    MoonCleanMask.Page page;
                    // A key that is missing, or maps to null, gets no PageCopy, which Report reads
                    // as an absent page with 255 in both grids.
                    if (!mask.pages.TryGetValue(key, out page) || page == null) continue;
                    PageCopy copy = new PageCopy();
                    // The flags are read from the same page object just before its arrays are
                    // copied.
                    copy.Flags = Flags(page);
                    string what = "chunk " + plan.Id + " page " + key;
                    copy.Data = Copy(page.data, cap, what + " data");
                    copy.Raw  = Copy(page.raw, cap, what + " raw");
                    plan.Pages[key] = copy;
                }
            }
        }

        /// <summary>
        /// Copies element by element into a new managed array, so the copy keeps the values as they
        /// were at snapshot time. It returns null and adds a note when the array is null or not
        /// 66049 long.
        /// </summary>
        private static byte[] Copy(Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<byte> arr,
                                   Capture cap, string what)
        {
            if (arr == null) { cap.Notes.Add(what + ": null array"); return null; }
            if (arr.Length != Len) { cap.Notes.Add(what + ": unexpected length " + arr.Length); return null; }
            byte[] a = new byte[Len];
            for (int i = 0; i < Len; i++) a[i] = arr[i];
            return a;
        }

        /// <summary>
        /// Formats the page's boolean flags and changed rect into one string for the log.
        /// </summary>
        private static string Flags(MoonCleanMask.Page p)
        {
            return "dataShared=" + p.dataShared + " rawShared=" + p.rawShared
                + " saveDirty=" + p.saveDirty + " crewChanged=" + p.crewChanged
                + " bankDirty=" + p.bankDirty + " quiet=" + p.quiet
                + " rawSummed=" + p.rawSummed + " changedWhole=" + p.changedWhole
                + " changed=[" + p.changedX0 + "," + p.changedY0 + ".." + p.changedX1 + "," + p.changedY1 + "]";
        }

        /// <summary>
        /// Fills a RegionInfo for the region that Find returns for direction d. An id outside
        /// 0..Total-1 stops before the per-region reads. Any exception ends the read, with its type
        /// and message stored in Note.
        /// </summary>
        private static RegionInfo ReadRegion(MoonWorld world, Vector3 d)
        {
            RegionInfo r = new RegionInfo();
            try
            {
                MoonRegions regions = world.Regions;
                if (regions == null) { r.Note = "world.Regions is null"; return r; }
                r.Total = regions.Count;
                r.Id = regions.Find(d);
                if (r.Id < 0 || r.Id >= r.Total) { r.Note = "Find returned " + r.Id + " (regions: " + r.Total + ")"; return r; }
                r.Complete = world.IsRegionComplete(r.Id);
                r.Remaining = world.RegionRemainingDust(r.Id);
                r.Initial = world.RegionInitialDust(r.Id);
                r.CompletedCount = world.CompletedRegionCount;
                r.TouchedCount = world.TouchedRegionCount;
                r.Ok = true;
            }
            catch (System.Exception e) { r.Note = "region read failed: " + e.GetType().Name + ": " + e.Message; }
            return r;
        }

        // ------------------------------------------------------------------
        // Comparison and report
        // ------------------------------------------------------------------

        // Change counts for one grid.
        private sealed class ArrStats
        {
            /// <summary>
            /// Counts cover owned cells only, 256*256 per page; the extra row and column go to the
            /// Border fields.
            /// </summary>
            internal long Lowered, Raised, Unchanged;
            internal long EdgeL, EdgeR, EdgeT, EdgeB;
            internal long BorderChanged, BorderLowered;   // the 257th row/col
            /// <summary>
            /// The min starts above 255 and the max below 0, so the first tallied value replaces
            /// both; a max still at -1 means nothing was tallied.
            /// </summary>
            internal int MinBefore = 256, MaxBefore = -1, MinAfter = 256, MaxAfter = -1;
            internal long Changed { get { return Lowered + Raised; } }
        }

        private sealed class Totals
        {
            /// <summary>
            /// A cell whose raw and data values both changed is counted once here.
            /// </summary>
            internal long Union;                 // unique changed cells, raw or data
            internal readonly ArrStats Raw  = new ArrStats();
            internal readonly ArrStats Data = new ArrStats();
            internal long DataLoweredRawUnchanged;     // data lower, raw untouched
            internal long DataBelowRawAfterChanged;    // changed cells with data < raw after
            internal long DataAboveRawAfterChanged;
            /// <summary>
            /// Together these three add up to Union, split by where the changed cell lies.
            /// </summary>
            internal long InCore, InMarginBand, OutsidePlanRect;
            // Border mirror checks between neighbouring pages.
            internal long TwinMismatchRaw, TwinMismatchData, TwinUnavailable;
            /// <summary>
            /// Page counts: absent before and present after, present before and absent after, or
            /// present both times.
            /// </summary>
            internal int Created, Removed, Both;
        }

        // Compares the page copies of two captures, logs the differences and
        // returns a one-line summary. A page missing from pages is assumed to
        // hold 255 in BOTH grids.
        internal static string Report(MoonWorld world, Capture before, Capture after, int reportedChanged)
        {
            // Every call to L increments this counter, including the suppressed ones, so the
            // suppression line is written once, at the 61st call.
            int lines = 0;
            Totals T = new Totals();
            // Turned false by a page whose arrays could not be copied, a mask page count that does
            // not match the planned creations, or any changed cell outside a plan rect.
            bool cover = true;
            List<string> coverProblems = new List<string>();
            ManualLogSource log = Plugin.Logger;
            // At most 60 lines per report.
            System.Action<string> L = delegate(string m)
            {
                lines++;
                if (lines <= 60) log?.LogInfo("Footprint " + m);
                else if (lines == 61) log?.LogInfo("Footprint ... (more lines suppressed)");
            };

            L("plan: width=" + before.Width.ToString("F2") + " m  pad=" + before.Pad.ToString("F3")
                + " m (clamp(width,0.3,12)*0.5)  padSafe=" + before.PadSafe.ToString("F3")
                + " m (+" + MarginMetres + ")  ring=" + before.RingRadius.ToString("F2") + " m x" + RingPoints
                + "  margin=" + MarginCells + " cells  pages planned=" + before.PagesPlanned
                + "  chunks=" + before.Chunks.Count);
            L("ASSUMPTION: a page missing from mask.pages is treated as 255 in raw AND data. Confirmed by game code: RawGrid returns 0xFF, SampleField returns 1.0, PaintCore creates pages with Page(slot) which fills both arrays with 0xFF. The log itself contains no measured baseline for such a page.");
            foreach (string n in before.Notes) L("note (before): " + n);
            foreach (string n in after.Notes) L("note (after): " + n);

            // Relies on after having been built by TakeAgain from before, so both lists have the
            // same length and order.
            for (int ci = 0; ci < before.Chunks.Count; ci++)
            {
                ChunkPlan bp = before.Chunks[ci];
                ChunkPlan ap = after.Chunks[ci];
                L("chunk " + bp.Id + " (face " + bp.Face + " x" + bp.CX + " y" + bp.CY + "): StrokeBounds hit=" + bp.Hit
                    + " uv=(" + bp.Uv.x.ToString("F6") + "," + bp.Uv.y.ToString("F6") + ","
                    + bp.Uv.width.ToString("F6") + "," + bp.Uv.height.ToString("F6") + ")"
                    + " core cells [" + bp.CoreX0 + "," + bp.CoreY0 + ".." + bp.CoreX1 + "," + bp.CoreY1 + "]"
                    + " plan cells [" + bp.PlanX0 + "," + bp.PlanY0 + ".." + bp.PlanX1 + "," + bp.PlanY1 + "]"
                    + " pages " + string.Join(",", bp.Keys)
                    + " | mask before=" + bp.MaskPresent + " after=" + ap.MaskPresent
                    + " | pages in mask before=" + bp.PagesCount + " after=" + ap.PagesCount);
                // A chunk without a hit has no keys and also skips the page-count check below.
                if (!bp.Hit) continue;
                int created = 0, removed = 0;

                foreach (int key in bp.Keys)
                {
                    PageCopy bc, ac;
                    bp.Pages.TryGetValue(key, out bc);
                    ap.Pages.TryGetValue(key, out ac);
                    string tag = "chunk " + bp.Id + " page " + key + " (px" + (key % PagesPerAxis) + " py" + (key / PagesPerAxis) + ")";
                    // Both absent, for example when the chunk had no mask either time: this page
                    // adds nothing to Created, Removed or Both.
                    if (bc == null && ac == null)
                    {
                        L(tag + ": absent before and after (nothing to compare)");
                        continue;
                    }
                    if (bc == null) { T.Created++; created++; L(tag + ": CREATED by the stroke (absent before; baseline assumed 255/255). flags after: " + ac.Flags); }
                    else if (ac == null) { T.Removed++; removed++; L(tag + ": REMOVED during the stroke (present before, absent after; after assumed 255/255). flags before: " + bc.Flags); }
                    else { T.Both++; }

                    // An absent side is replaced by the all-255 array, so a newly created page
                    // shows every lowered cell as a change from 255.
                    byte[] bRaw = bc != null ? bc.Raw : Full;
                    byte[] bData = bc != null ? bc.Data : Full;
                    byte[] aRaw = ac != null ? ac.Raw : Full;
                    byte[] aData = ac != null ? ac.Data : Full;
                    // A null array here comes from Copy's checks. The page has already been
                    // counted in Created, Removed or Both above, but it adds no cell statistics.
                    if (bRaw == null || bData == null || aRaw == null || aData == null)
                    {
                        L(tag + ": an array could not be copied; page skipped");
                        cover = false;
                        continue;
                    }

                    ArrStats rs = new ArrStats();
                    ArrStats ds = new ArrStats();
                    long union = 0, drOnly = 0, bothDataDown = 0, bothDataUp = 0;
                    long inC = 0, inB = 0, inO = 0;

                    int lx0 = key % PagesPerAxis, ly0 = key / PagesPerAxis;
                    // Walks all 257×257 values, with y = idx/257 and x = idx%257. For example, idx
                    // = 5*257+256 gives y = 5 and x = 256, which is not an owned cell.
                    for (int idx = 0; idx < Len; idx++)
                    {
                        int y = idx / Stride, x = idx % Stride;
                        bool owned = x < CellsPerPage && y < CellsPerPage;
                        int rraw = bRaw[idx], rrawA = aRaw[idx];
                        int rdata = bData[idx], rdataA = aData[idx];
                        if (!owned)
                        {
                            // the 257th row/col is counted apart from the owned cells.
                            if (rrawA != rraw) { rs.BorderChanged++; if (rrawA < rraw) rs.BorderLowered++; }
                            if (rdataA != rdata) { ds.BorderChanged++; if (rdataA < rdata) ds.BorderLowered++; }
                            continue;
                        }
                        Tally(rs, rraw, rrawA, x, y);
                        Tally(ds, rdata, rdataA, x, y);

                        // A cell counts as changed when either grid differs between before and
                        // after.
                        bool rawTouched = rrawA != rraw;
                        bool dataTouched = rdataA != rdata;
                        if (!rawTouched && !dataTouched) continue;
                        union++;
                        // Counts only cells where data went down while raw did not change.
                        if (dataTouched && rdataA < rdata && !rawTouched) drOnly++;
                        // Compares data with raw after the stroke, not with the before value, and
                        // only for cells that changed.
                        if (rdataA < rrawA) bothDataDown++;
                        else if (rdataA > rrawA) bothDataUp++;

                        // Page coordinates plus the local cell give the global cell. For example,
                        // key 131 gives page (3,2); local (10,20) then becomes global (778,532).
                        int gx = lx0 * CellsPerPage + x;
                        int gy = ly0 * CellsPerPage + y;
                        // The core is tested first, so the margin band only gets cells that lie in
                        // the plan rect but outside the core. Outside means inside a planned page
                        // but beyond the plan rect.
                        if (gx >= bp.CoreX0 && gx <= bp.CoreX1 && gy >= bp.CoreY0 && gy <= bp.CoreY1) inC++;
                        else if (gx >= bp.PlanX0 && gx <= bp.PlanX1 && gy >= bp.PlanY0 && gy <= bp.PlanY1) inB++;
                        else inO++;
                    }

                    // The mirror check uses the after arrays only.
                    TwinCheck(bp, ap, key, T, aRaw, aData);

                    Add(T.Raw, rs);
                    Add(T.Data, ds);
                    T.Union += union; T.DataLoweredRawUnchanged += drOnly;
                    T.DataBelowRawAfterChanged += bothDataDown; T.DataAboveRawAfterChanged += bothDataUp;
                    T.InCore += inC; T.InMarginBand += inB; T.OutsidePlanRect += inO;

                    // Per-page details are logged only when some owned cell or the extra row or
                    // column changed.
                    if (union > 0 || rs.BorderChanged > 0 || ds.BorderChanged > 0)
                    {
                        L(tag + ": unique changed cells=" + union + " (core " + inC + ", margin band " + inB + ", outside plan rect " + inO + ")");
                        L(tag + ": RAW  lowered=" + rs.Lowered + " unchanged=" + rs.Unchanged + " raised=" + rs.Raised
                            + " | page edges L" + rs.EdgeL + " R" + rs.EdgeR + " T" + rs.EdgeT + " B" + rs.EdgeB
                            + " | 257th row/col changes=" + rs.BorderChanged + " | before[" + MinMax(rs.MinBefore, rs.MaxBefore) + "] after[" + MinMax(rs.MinAfter, rs.MaxAfter) + "]");
                        L(tag + ": DATA lowered=" + ds.Lowered + " unchanged=" + ds.Unchanged + " raised=" + ds.Raised
                            + " | page edges L" + ds.EdgeL + " R" + ds.EdgeR + " T" + ds.EdgeT + " B" + ds.EdgeB
                            + " | 257th row/col changes=" + ds.BorderChanged + " | before[" + MinMax(ds.MinBefore, ds.MaxBefore) + "] after[" + MinMax(ds.MinAfter, ds.MaxAfter) + "]");
                        L(tag + ": data lowered where raw is unchanged=" + drOnly
                            + "; changed cells with data<raw after=" + bothDataDown + ", data>raw after=" + bothDataUp);
                        if (bc != null) L(tag + ": flags before: " + bc.Flags);
                        if (ac != null) L(tag + ": flags after:  " + ac.Flags);
                    }
                }
                // The change in mask page count should equal the planned creations minus removals.
                // For example, 2 created, 0 removed and Count going from 10 to 13 gives 3 against
                // 2, which is logged as a problem.
                if (bp.MaskPresent && ap.MaskPresent)
                {
                    int expected = created - removed;
                    int actual = ap.PagesCount - bp.PagesCount;
                    if (actual != expected)
                    {
                        cover = false;
                        coverProblems.Add("chunk " + bp.Id + ": mask.pages.Count changed by " + actual
                            + " but only " + expected + " planned page(s) were created/removed");
                    }
                }
                else if (!bp.MaskPresent && ap.MaskPresent)
                {
                    // The mask was created by the stroke: all its pages should
                    // lie inside the plan.
                    int inPlan = ap.Pages.Count;
                    // Pages holds only planned pages, so a larger total count means the new mask
                    // has pages outside the plan.
                    if (ap.PagesCount != inPlan)
                    {
                        cover = false;
                        coverProblems.Add("chunk " + bp.Id + ": mask appeared with " + ap.PagesCount + " page(s), " + inPlan + " inside the plan");
                    }
                    else L("chunk " + bp.Id + ": cleaning mask did not exist before the stroke and was created by it (all planned pages baseline 255/255)");
                }
            }

            // Counted only within planned pages, since pages that were not planned were never
            // copied.
            if (T.OutsidePlanRect > 0) { cover = false; coverProblems.Add(T.OutsidePlanRect + " changed cell(s) lie outside the planned cell rect (inside planned pages)"); }

            // This adds the extra row and column lowerings to the owned ones.
            long rawLow = T.Raw.Lowered + T.Raw.BorderLowered;
            L("TOTAL unique changed cells=" + T.Union + " | RAW lowered=" + T.Raw.Lowered + " raised=" + T.Raw.Raised
                + " | DATA lowered=" + T.Data.Lowered + " raised=" + T.Data.Raised
                + " | pages created=" + T.Created + " removed=" + T.Removed + " modified-existing=" + T.Both);
            L("TOTAL page edges (changed owned cells): RAW L" + T.Raw.EdgeL + " R" + T.Raw.EdgeR + " T" + T.Raw.EdgeT + " B" + T.Raw.EdgeB
                + " | DATA L" + T.Data.EdgeL + " R" + T.Data.EdgeR + " T" + T.Data.EdgeT + " B" + T.Data.EdgeB
                + " | 257th row/col changes RAW " + T.Raw.BorderChanged + " DATA " + T.Data.BorderChanged);
            L("TOTAL border mirrors: raw mismatches=" + T.TwinMismatchRaw + " data mismatches=" + T.TwinMismatchData
                + " (pairs not checkable: " + T.TwinUnavailable + ")");
            // The reported count comes from the caller; the difference shows how far it is from
            // the observed raw lowerings.
            L("RETURN VALUE (MEASURED facts): CleanStroke reported=" + reportedChanged + "; unique changed cells=" + T.Union
                + "; raw lowering writes seen (owned " + T.Raw.Lowered + " + 257th row/col " + T.Raw.BorderLowered + ")=" + rawLow
                + "; reported minus raw writes=" + (reportedChanged - rawLow));
            L("RETURN VALUE (from the code, verified): CleanStroke returns Paint's count (cells whose RAW value was lowered, summed over chunks, border row/col writes included) plus the sum of PolishDust's return values. A cell lowered by both is counted twice.");
            // For example, with rawLow 100 and 20 changed cells where data is below raw, H1
            // predicts 120; a reported value of 125 then differs by 5.
            L("RETURN VALUE (NOT proven): PolishDust's share cannot be separated by before/after copies. Reference numbers only: data lowered while raw unchanged=" + T.DataLoweredRawUnchanged
                + "; changed cells with data<raw after=" + T.DataBelowRawAfterChanged + ". Hypothesis H1 (unproven): PolishDust events == the latter; it would predict " + (rawLow + T.DataBelowRawAfterChanged)
                + " and differs from the reported value by " + (reportedChanged - (rawLow + T.DataBelowRawAfterChanged)) + ". Compare across several runs before believing H1.");
            LogRegion(L, "before", before.Region);
            LogRegion(L, "after ", after.Region);
            // Compares id, completion, remaining dust and completed count, but only when both
            // reads succeeded. Initial and TouchedCount are not compared.
            if (before.Region.Ok && after.Region.Ok)
            {
                bool changed = before.Region.Id != after.Region.Id || before.Region.Complete != after.Region.Complete
                    || before.Region.Remaining != after.Region.Remaining || before.Region.CompletedCount != after.Region.CompletedCount;
                L("region diagnostics: " + (changed ? "values CHANGED between before and after" : "no change in id / complete / remaining / completed count")
                    + " (RegionRemainingDust is a cached value and may lag the stroke; the game re-evaluates regions later via QueueRegionChecks)");
            }
            L("COVERAGE: " + (cover ? "OK" : "PROBLEM") + " | changed cells inside StrokeBounds core=" + T.InCore
                + ", in the margin band=" + T.InMarginBand + ", outside the plan rect=" + T.OutsidePlanRect
                + (coverProblems.Count > 0 ? " | " + string.Join("; ", coverProblems) : ""));
            // Sums raised owned cells in both grids; raised values in the extra row and column are
            // not included.
            if (T.Raw.Raised + T.Data.Raised > 0) L("NOTE: " + (T.Raw.Raised + T.Data.Raised) + " cell value(s) were RAISED (unexpected for CleanStroke)");

            // Here rawLow is the owned-cell count only, unlike the logged rawLow above, which adds
            // the extra row and column.
            StringBuilder one = new StringBuilder();
            one.Append("fp2 unique=").Append(T.Union)
                .Append(" rawLow=").Append(T.Raw.Lowered)
                .Append(" dataLow=").Append(T.Data.Lowered)
                .Append(" raised=").Append(T.Raw.Raised + T.Data.Raised)
                .Append(" created=").Append(T.Created)
                .Append(" reported=").Append(reportedChanged)
                .Append(" cover=").Append(cover ? "OK" : "PROBLEM");
            return one.ToString();
        }

        /// <summary>
        /// When Ok is false it logs Note, which may be null if the read never got to set it.
        /// </summary>
        private static void LogRegion(System.Action<string> L, string when, RegionInfo r)
        {
            if (!r.Ok) { L("region " + when + ": not read (" + r.Note + ")"); return; }
            L("region " + when + ": id=" + r.Id + "/" + r.Total + " complete=" + r.Complete + " remaining=" + r.Remaining.ToString("F2")
                + " initial=" + r.Initial.ToString("F2") + " | completedRegions=" + r.CompletedCount + " touchedRegions=" + r.TouchedCount);
        }

        // Checks the 257th column and row of a page against the first column
        // and row of its right and lower neighbours.
        private static void TwinCheck(ChunkPlan before, ChunkPlan after, int key, Totals T, byte[] aRaw, byte[] aData)
        {
            // Checks the right neighbour (px+1) against this page's extra column, and the lower
            // neighbour (py+1) against its extra row.
            int px = key % PagesPerAxis, py = key / PagesPerAxis;
            CheckNeighbour(after, key, px + 1, py, true, T, aRaw, aData);
            CheckNeighbour(after, key, px, py + 1, false, T, aRaw, aData);
        }

        // An absent planned neighbour counts as 255 in both grids; a neighbour
        // off the chunk, outside the plan or without both arrays is counted as
        // not checkable.
        private static void CheckNeighbour(ChunkPlan after, int key, int nx, int ny,
                                           bool column, Totals T, byte[] aRaw, byte[] aData)
        {
            // Page index 63 has no neighbour in this chunk at 64, so those pairs count as not
            // checkable.
            if (nx >= PagesPerAxis || ny >= PagesPerAxis) { T.TwinUnavailable++; return; }
            int n = ny * PagesPerAxis + nx;
            byte[] nRaw, nData;
            PageCopy c;
            // Uses the neighbour's after copy when both of its arrays exist.
            if (after.Pages.TryGetValue(n, out c) && c.Raw != null && c.Data != null)
            {
                nRaw = c.Raw;
                nData = c.Data;
            }
            else if (after.Keys.Contains(n) && !after.Pages.ContainsKey(n))
            {
                // Planned but absent after the stroke, including when the chunk has no mask; the
                // neighbour is compared as all 255.
                nRaw = Full;
                nData = Full;
            }
            else
            {
                // The neighbour was not planned, or its copy lacks an array.
                T.TwinUnavailable++;
                return;
            }
            for (int i = 0; i < CellsPerPage; i++)
            {
                // For a column, column 256 of row i is compared with column 0 of the neighbour's
                // row i; for example, i = 3 gives 1027 against 771. For a row, index 65792+i is
                // compared with index i.
                int rIdx = column ? i * Stride + CellsPerPage : CellsPerPage * Stride + i;
                int mIdx = column ? i * Stride : i;
                // Counts only the first 256 positions, so the shared corner at (256,256) is never
                // compared.
                if (aRaw[rIdx] != nRaw[mIdx]) T.TwinMismatchRaw++;
                if (aData[rIdx] != nData[mIdx]) T.TwinMismatchData++;
            }
        }

        /// <summary>
        /// Prints "-" when no value was tallied, which the max of -1 signals.
        /// </summary>
        private static string MinMax(int lo, int hi) { return hi < 0 ? "-" : lo + ".." + hi; }

        /// <summary>
        /// Min and max cover every owned cell, changed or not. The edge counters count only changed
        /// cells in local column 0 or 255, or in row 0 or 255.
        /// </summary>
        private static void Tally(ArrStats s, int before, int after, int lx, int ly)
        {
            if (before < s.MinBefore) s.MinBefore = before;
            if (before > s.MaxBefore) s.MaxBefore = before;
            if (after < s.MinAfter) s.MinAfter = after;
            if (after > s.MaxAfter) s.MaxAfter = after;
            if (after == before) { s.Unchanged++; return; }
            if (after < before) s.Lowered++; else s.Raised++;
            if (lx == 0) s.EdgeL++;
            if (lx == 255) s.EdgeR++;
            if (ly == 0) s.EdgeT++;
            if (ly == 255) s.EdgeB++;
        }

        /// <summary>
        /// Sums counts into the totals; the min and max fields are not carried over, so the totals
        /// keep their start values.
        /// </summary>
        private static void Add(ArrStats t, ArrStats s)
        {
            t.Lowered += s.Lowered; t.Raised += s.Raised; t.Unchanged += s.Unchanged;
            t.EdgeL += s.EdgeL; t.EdgeR += s.EdgeR; t.EdgeT += s.EdgeT; t.EdgeB += s.EdgeB;
            t.BorderChanged += s.BorderChanged; t.BorderLowered += s.BorderLowered;
        }
    }
}
