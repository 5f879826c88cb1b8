// Stand-in for the game's MoonWorld (MoonCleaners.MoonWorld): the moon as a cube-sphere of six
// chunks, its dust pages, the stroke that cleans them and the per-sector dust bookkeeping.
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace MoonCleaners
{
    /// <summary>
    /// The moon. Its transform position is the moon centre; the surface is a sphere of
    /// <see cref="Radius"/> metres. See <see cref="CubeSphere"/> for the cell layout.
    ///
    /// Dust bookkeeping: every page keeps the sum of its owned raw cells (kept up to date by the
    /// stroke, recounted when a page is new, was marked with Page.Changed, or lay under a
    /// QueueRegionChecks footprint). A sector's remaining dust is the sum over its written pages
    /// plus full dust for every page not written; that figure is cached and only refreshed by a
    /// check (EvaluateRegion, or the checks queued by strokes, run by Update a frame later).
    /// </summary>
    public partial class MoonWorld : MonoBehaviour
    {
        /// <summary>One cube face.</summary>
        public class Chunk : Il2CppSystem.Object
        {
            public int face { get; set; }
            public int x { get; set; }
            public int y { get; set; }
            public MoonCleanMask cleaning { get; set; }
        }

        /// <summary>Surface radius in metres.</summary>
        internal const float Radius = 40f;
        /// <summary>Dust of one full cell, in kilograms.</summary>
        internal const double KgPerCell = 0.00002;
        /// <summary>A sector is complete once at most this share of its initial dust is left.</summary>
        internal const double CompleteFraction = 0.10;
        /// <summary>Widest stroke taken, in metres.</summary>
        internal const float MaxStrokeWidth = 40f;

        private Chunk[] _chunks;
        private long[] _live;            // live dust per sector (sum of raw values), kept as cells change
        private float[] _initial;        // -1 until the first check
        private float[] _remaining;      // the cached value a check refreshes; -1 until the first check
        private bool[] _touched;
        private bool[] _complete;
        private bool[] _station;
        private int[] _queuedAt;         // frame a check was queued at, -1 = none
        private int _nextSlot;
        private bool _evaluatedOnce;

        private Il2CppStructArray<byte> _zeroData, _zeroRaw;

        public MoonRegions Regions { get; set; }
        public Il2CppStructArray<byte> regionStates { get; set; }
        public MoonSettings settings { get; set; }
        public int CompletedRegionCount { get; private set; }
        public int TouchedRegionCount { get; private set; }

        public int StationGroundCount
        {
            get
            {
                int n = 0;
                if (_station != null) foreach (bool b in _station) if (b) n++;
                return n;
            }
        }

        private void Awake()
        {
            Build();
        }

        private void Build()
        {
            if (_chunks != null) return;
            _chunks = new Chunk[CubeSphere.Faces];
            for (int f = 0; f < CubeSphere.Faces; f++) _chunks[f] = new Chunk { face = f, x = 0, y = 0 };
            int n = CubeSphere.Regions;
            _live = new long[n];
            _initial = new float[n];
            _remaining = new float[n];
            _touched = new bool[n];
            _complete = new bool[n];
            _station = new bool[n];
            _queuedAt = new int[n];
            for (int r = 0; r < n; r++)
            {
                _live[r] = CubeSphere.FullRegionSum;
                _initial[r] = -1f;
                _remaining[r] = -1f;
                _queuedAt[r] = -1;
            }
            Regions = new MoonRegions();
            regionStates = new Il2CppStructArray<byte>(n);
            _zeroData = MoonCleanMask.Page.NewZero();
            _zeroRaw = MoonCleanMask.Page.NewZero();
            InitEconomy();
        }

        private void Start()
        {
            if (!_evaluatedOnce) EvaluateAll();
        }

        private void Update()
        {
            if (!_evaluatedOnce) EvaluateAll();
            int now = Time.frameCount;
            bool any = false;
            for (int r = 0; r < _queuedAt.Length; r++)
            {
                if (_queuedAt[r] < 0 || _queuedAt[r] >= now) continue;
                _queuedAt[r] = -1;
                Evaluate(r);
                any = true;
            }
            if (any) UpdateProgress();
            TickEconomy();
        }

        private void OnDestroy()
        {
            MoonSession.WorldGone(this);
        }

        private void EvaluateAll()
        {
            _evaluatedOnce = true;
            for (int r = 0; r < CubeSphere.Regions; r++) Evaluate(r);
            UpdateProgress();
        }

        /// <summary>Marks the sectors around a base point as station ground.</summary>
        internal void MarkStationGround(Vector3 worldPoint, float radiusMetres)
        {
            Build();
            D3 c = D3.Of(worldPoint - transform.position).Unit();
            D3 helper = Math.Abs(c.y) < 0.9 ? new D3(0, 1, 0) : new D3(1, 0, 0);
            D3 e1 = c.Cross(helper).Unit(), e2 = c.Cross(e1);
            double th = radiusMetres / Radius;
            for (int k = -1; k < 32; k++)
            {
                D3 d = c;
                if (k >= 0)
                {
                    double phi = k * 2 * Math.PI / 32;
                    d = c.Scale(Math.Cos(th)).Plus(e1.Scale(Math.Sin(th) * Math.Cos(phi))).Plus(e2.Scale(Math.Sin(th) * Math.Sin(phi)));
                }
                int r = Regions.Find(d.ToVector());
                if (r >= 0) _station[r] = true;
            }
            RefreshStates();
        }

        internal bool IsStationGround(int region)
        {
            return region >= 0 && region < CubeSphere.Regions && _station[region];
        }

        // ------------------------------------------------------------------
        // Sector figures
        // ------------------------------------------------------------------

        public float RegionInitialDust(int region)
        {
            return Valid(region) ? _initial[region] : -1f;
        }

        public float RegionRemainingDust(int region)
        {
            return Valid(region) ? _remaining[region] : -1f;
        }

        public bool IsRegionComplete(int region)
        {
            return Valid(region) && _complete[region];
        }

        public bool IsRegionTouched(int region)
        {
            return Valid(region) && _touched[region];
        }

        /// <summary>Share of the cleaning a sector needs to be complete that is done, 0..1.</summary>
        public float RegionProgress(int region)
        {
            if (!Valid(region) || !(_initial[region] > 0)) return 0f;
            if (_complete[region]) return 1f;
            double need = _initial[region] * (1 - CompleteFraction);
            double done = _initial[region] - _remaining[region];
            return (float)Math.Max(0, Math.Min(1, done / need));
        }

        /// <summary>Counts complete and touched sectors (station ground is not counted).</summary>
        public void UpdateProgress()
        {
            int done = 0, touched = 0;
            for (int r = 0; r < CubeSphere.Regions; r++)
            {
                if (_station[r]) continue;
                if (_complete[r]) done++;
                if (_touched[r]) touched++;
            }
            CompletedRegionCount = done;
            TouchedRegionCount = touched;
            RefreshStates();
        }

        /// <summary>Re-checks a sector now: counts its written pages again where needed.</summary>
        public void EvaluateRegion(int region)
        {
            if (!Valid(region)) return;
            Evaluate(region);
        }

        private void Evaluate(int region)
        {
            int face = region / 4, q = region % 4;
            int px0 = (q & 1) != 0 ? 32 : 0, py0 = (q & 2) != 0 ? 32 : 0;
            long sum = 0;
            int present = 0;
            MoonCleanMask mask = _chunks[face].cleaning;
            if (mask != null && mask.pages != null)
            {
                foreach (var kv in mask.pages)
                {
                    int key = kv.Key;
                    MoonCleanMask.Page page = kv.Value;
                    if (page == null || key < 0 || key >= CubeSphere.PagesPerAxis * CubeSphere.PagesPerAxis) continue;
                    int px = key % CubeSphere.PagesPerAxis, py = key / CubeSphere.PagesPerAxis;
                    if (px < px0 || px >= px0 + 32 || py < py0 || py >= py0 + 32) continue;
                    if (!page.rawSummed) page.Recount();
                    sum += page.Sum;
                    present++;
                }
            }
            sum += (long)(CubeSphere.PagesPerRegion - present) * CubeSphere.FullPageSum;
            _live[region] = sum;
            if (_initial[region] < 0) _initial[region] = ToKg(CubeSphere.FullRegionSum);
            _remaining[region] = ToKg(sum);
            if (sum < CubeSphere.FullRegionSum) _touched[region] = true;
            if (sum <= CubeSphere.FullRegionSum * CompleteFraction) _complete[region] = true;
        }

        private static float ToKg(long rawSum)
        {
            return (float)(rawSum / 255.0 * KgPerCell);
        }

        private void RefreshStates()
        {
            if (regionStates == null) return;
            for (int r = 0; r < CubeSphere.Regions && r < regionStates.Length; r++)
                regionStates[r] = (byte)((_touched[r] ? 1 : 0) | (_complete[r] ? 2 : 0) | (_station[r] ? 4 : 0));
        }

        private static bool Valid(int region)
        {
            return region >= 0 && region < CubeSphere.Regions;
        }

        // ------------------------------------------------------------------
        // Chunks and bounds
        // ------------------------------------------------------------------

        /// <summary>The chunk under a point given relative to the moon centre; uv = its 0..1 place in the chunk.</summary>
        public Chunk ChunkAt(Vector3 localFromCentre, ref Vector2 uv)
        {
            Build();
            double x = localFromCentre.x, y = localFromCentre.y, z = localFromCentre.z;
            if (!(x * x + y * y + z * z > 1e-18)) return null;
            int face = CubeSphere.FaceOf(x, y, z);
            double u, v;
            CubeSphere.ToUv(face, x, y, z, out u, out v);
            uv = new Vector2((float)u, (float)v);
            return _chunks[face];
        }

        public int ChunkId(Chunk chunk)
        {
            if (chunk == null || _chunks == null) return -1;
            for (int f = 0; f < _chunks.Length; f++) if (ReferenceEquals(_chunks[f], chunk)) return f;
            return -1;
        }

        /// <summary>
        /// The 0..1 rect of a chunk that a stroke of half-width padMetres between two directions
        /// covers; false when the stroke misses the chunk.
        /// </summary>
        public bool StrokeBounds(Chunk chunk, Vector3 fromDir, Vector3 toDir, float padMetres, ref Rect uv)
        {
            int face = ChunkId(chunk);
            if (face < 0) return false;
            D3 p0 = D3.Of(fromDir), p1 = D3.Of(toDir);
            if (!(p0.Length > 1e-9) || !(p1.Length > 1e-9) || !(padMetres >= 0)) return false;
            double u0, u1, v0, v1;
            if (!CubeSphere.Footprint(face, p0.Unit(), p1.Unit(), padMetres / Radius, out u0, out u1, out v0, out v1))
                return false;
            uv = new Rect((float)u0, (float)v0, (float)(u1 - u0), (float)(v1 - v0));
            return true;
        }

        // ------------------------------------------------------------------
        // Cleaning
        // ------------------------------------------------------------------

        /// <summary>
        /// Cleans every cell whose centre lies within width/2 metres (along the surface) of the
        /// stroke between two world points (taken radially onto the surface): raw and data drop by
        /// dose*255 (dose 1 = clean). Returns the number of cells changed (owned cells; the mirror
        /// row/column copies are kept equal but not counted). The dust removed goes into the local
        /// player's bag up to its capacity; the sectors touched are queued for a check.
        /// </summary>
        public int CleanStroke(Vector3 from, Vector3 to, float width, float dose)
        {
            Build();
            if (!(width > 0f) || !(dose > 0f)) return 0;
            Vector3 centre = transform.position;
            D3 a = D3.Of(from - centre), b = D3.Of(to - centre);
            if (!(a.Length > 1e-6) || !(b.Length > 1e-6)) return 0;
            D3 p0 = a.Unit(), p1 = b.Unit();
            double theta = Math.Min(width, MaxStrokeWidth) * 0.5 / Radius;
            int amount = (int)Math.Ceiling(Math.Min(1.0, dose) * 255.0);
            if (amount < 1) amount = 1;
            bool segment = CubeSphere.Angle(p0, p1) > 1e-9;

            var job = new Stroke { P0 = p0, P1 = p1, Theta = theta, Amount = amount, Segment = segment };
            job.SinTheta2 = Math.Sin(theta) * Math.Sin(theta);
            for (int face = 0; face < CubeSphere.Faces; face++)
            {
                double u0, u1, v0, v1;
                if (!CubeSphere.Footprint(face, p0, p1, theta, out u0, out u1, out v0, out v1)) continue;
                PaintFace(job, face, u0, u1, v0, v1);
            }

            foreach (MoonCleanMask.Page page in job.Touched)
            {
                if (page.rawSummed && page.Sum == 0 && !page.rawShared && !page.dataShared && page.AllZero())
                    page.ShareZero(_zeroData, _zeroRaw);
            }
            int frame = Time.frameCount;
            for (int r = 0; r < CubeSphere.Regions; r++)
                if ((job.Regions & (1 << r)) != 0 && _queuedAt[r] < 0) _queuedAt[r] = frame;
            if (job.Removed > 0) CollectDust(job.Removed / 255.0 * KgPerCell);
            return job.Changed;
        }

        private sealed class Stroke
        {
            internal D3 P0, P1;
            internal double Theta;
            internal int Amount;
            internal bool Segment;
            internal double SinTheta2;
            internal double[] Forms;
            internal int Changed;
            internal long Removed;
            internal int Regions;
            internal readonly HashSet<MoonCleanMask.Page> Touched = new HashSet<MoonCleanMask.Page>();
        }

        // The page being painted in PaintFace, with what was done to it.
        private sealed class Cursor
        {
            internal Chunk Chunk;
            internal int Key, Px, Py;
            internal MoonCleanMask.Page Page;
            internal byte[] Rb, Db;
            internal bool Writable;
            internal int X0, Y0, X1, Y1;
            internal long Removed;
            internal int Changed;

            internal void Reset(Chunk chunk, int key, int px, int py, MoonCleanMask.Page page)
            {
                Chunk = chunk; Key = key; Px = px; Py = py; Page = page;
                Rb = page != null ? page.RawBuf : null;
                Db = page != null ? page.DataBuf : null;
                Writable = false;
                X0 = Y0 = int.MaxValue; X1 = Y1 = -1;
                Removed = 0; Changed = 0;
            }
        }

        private static readonly byte[] FullRow = MakeRow(255);
        private static readonly byte[] ZeroRow = MakeRow(0);

        private static byte[] MakeRow(byte v)
        {
            var b = new byte[CubeSphere.CellsPerPage];
            for (int i = 0; i < b.Length; i++) b[i] = v;
            return b;
        }

        private void PaintFace(Stroke job, int face, double u0, double u1, double v0, double v1)
        {
            int i0 = CubeSphere.IndexOfUv(u0), i1 = CubeSphere.IndexOfUv(u1);
            int j0 = CubeSphere.IndexOfUv(v0), j1 = CubeSphere.IndexOfUv(v1);
            double[] sArr = new double[i1 - i0 + 1];
            for (int i = i0; i <= i1; i++) sArr[i - i0] = CubeSphere.CoordOfIndex(i);
            double[] tArr = new double[j1 - j0 + 1];
            for (int j = j0; j <= j1; j++) tArr[j - j0] = CubeSphere.CoordOfIndex(j);
            D3 n = CubeSphere.N[face], a = CubeSphere.A[face], b = CubeSphere.B[face];
            double cn = job.P0.Dot(n), ca = job.P0.Dot(a), cb = job.P0.Dot(b);
            double cosT = Math.Cos(job.Theta);
            double cos2 = cosT * cosT;
            // For a single cap each row's inside cells form one run: the cells whose s lies between
            // the roots of (baseDot + s*ca)^2 = cos2*(1 + t^2 + s^2) (when that parabola opens down).
            double qa = ca * ca - cos2;
            bool runs = !job.Segment && qa < 0;
            if (job.Segment) job.Forms = SegmentForms(job, face);
            Chunk chunk = _chunks[face];
            var cur = new Cursor();

            for (int py = j0 >> 8; py <= j1 >> 8; py++)
            {
                for (int px = i0 >> 8; px <= i1 >> 8; px++)
                {
                    int key = py * CubeSphere.PagesPerAxis + px;
                    cur.Reset(chunk, key, px, py, GetPage(chunk, key));
                    int ja = Math.Max(j0, py * 256), jb = Math.Min(j1, py * 256 + 255);
                    int ia = Math.Max(i0, px * 256), ib = Math.Min(i1, px * 256 + 255);
                    for (int j = ja; j <= jb; j++)
                    {
                        double t = tArr[j - j0];
                        double baseDot = cn + t * cb;
                        double q = 1 + t * t;
                        int ly = j & 255;
                        if (runs)
                        {
                            double qb = 2 * baseDot * ca, qc = baseDot * baseDot - cos2 * q;
                            double disc = qb * qb - 4 * qa * qc;
                            if (disc < 0) continue;
                            double sq = Math.Sqrt(disc);
                            double ra = (-qb + sq) / (2 * qa), rz = (-qb - sq) / (2 * qa);
                            int kLo = IndexOfS(Math.Min(ra, rz)), kHi = IndexOfS(Math.Max(ra, rz));
                            if (kLo < ia) kLo = ia;
                            if (kHi > ib) kHi = ib;
                            // Settle both ends on the exact per-cell test.
                            while (kLo <= kHi && !InCap(sArr[kLo - i0], baseDot, ca, q, cos2)) kLo++;
                            while (kLo > ia && InCap(sArr[kLo - 1 - i0], baseDot, ca, q, cos2)) kLo--;
                            while (kHi >= kLo && !InCap(sArr[kHi - i0], baseDot, ca, q, cos2)) kHi--;
                            while (kHi < ib && kHi >= kLo && InCap(sArr[kHi + 1 - i0], baseDot, ca, q, cos2)) kHi++;
                            if (kLo > kHi) continue;
                            PaintRun(job, cur, ly, kLo & 255, kHi & 255);
                        }
                        else
                        {
                            // Cell by cell, painting each unbroken stretch of inside cells as one run.
                            int start = -1;
                            for (int i = ia; i <= ib; i++)
                            {
                                double s = sArr[i - i0];
                                bool inside = job.Segment
                                    ? InCapsule(job.Forms, s, t, q, cos2, job.SinTheta2)
                                    : InCap(s, baseDot, ca, q, cos2);
                                if (inside) { if (start < 0) start = i; continue; }
                                if (start >= 0) { PaintRun(job, cur, ly, start & 255, (i - 1) & 255); start = -1; }
                            }
                            if (start >= 0) PaintRun(job, cur, ly, start & 255, ib & 255);
                        }
                    }
                    if (cur.Changed == 0) continue;
                    MoonCleanMask.Page page = cur.Page;
                    page.Grow(cur.X0, cur.Y0);
                    page.Grow(cur.X1, cur.Y1);
                    if (page.rawSummed) page.Sum -= cur.Removed;
                    job.Touched.Add(page);
                    int region = CubeSphere.RegionOfPage(face, px, py);
                    _live[region] -= cur.Removed;
                    job.Removed += cur.Removed;
                    job.Changed += cur.Changed;
                    job.Regions |= 1 << region;
                }
            }
        }

        // The linear forms v.X = X.n + s*X.a + t*X.b of a face's cell vector v = n + s*a + t*b, for
        // X = the two ends p0, p1, the great circle's pole m, and the two planes m x p0, p1 x m that
        // bound the arc.
        private static double[] SegmentForms(Stroke job, int face)
        {
            D3 n = CubeSphere.N[face], a = CubeSphere.A[face], b = CubeSphere.B[face];
            D3 p0 = job.P0, p1 = job.P1;
            D3 m = p0.Cross(p1).Unit();
            D3 e0 = m.Cross(p0), e1 = p1.Cross(m);
            D3[] xs = { p0, p1, m, e0, e1 };
            var f = new double[15];
            for (int k = 0; k < 5; k++)
            {
                f[3 * k] = xs[k].Dot(n);
                f[3 * k + 1] = xs[k].Dot(a);
                f[3 * k + 2] = xs[k].Dot(b);
            }
            return f;
        }

        // Whether a cell lies within the stroke's angle of the arc p0..p1 (as CubeSphere.AngleToArc
        // decides it): beside the arc its distance is the one to the great circle, else to the
        // nearer end.
        private static bool InCapsule(double[] f, double s, double t, double q, double cos2, double sin2)
        {
            double len2 = q + s * s;
            double w0 = f[9] + s * f[10] + t * f[11];
            double w1 = f[12] + s * f[13] + t * f[14];
            if (w0 >= 0 && w1 >= 0)
            {
                double h = f[6] + s * f[7] + t * f[8];
                return h * h <= sin2 * len2;
            }
            double d0 = f[0] + s * f[1] + t * f[2];
            if (d0 > 0 && d0 * d0 >= cos2 * len2) return true;
            double d1 = f[3] + s * f[4] + t * f[5];
            return d1 > 0 && d1 * d1 >= cos2 * len2;
        }

        private static bool InCap(double s, double baseDot, double ca, double q, double cos2)
        {
            double dv = baseDot + s * ca;
            return dv > 0 && dv * dv >= cos2 * (q + s * s);
        }

        private static int IndexOfS(double s)
        {
            double u = (Math.Atan(s) / (Math.PI / 4) + 1) * 0.5;
            double i = Math.Floor(u * CubeSphere.Cells);
            return i < 0 ? 0 : (i >= CubeSphere.Cells ? CubeSphere.Cells - 1 : (int)i);
        }

        // Paints the cells lxa..lxb of row ly of the cursor's page.
        private void PaintRun(Stroke job, Cursor cur, int ly, int lxa, int lxb)
        {
            int amount = job.Amount;
            int len = lxb - lxa + 1;
            int idx0 = ly * CubeSphere.Stride + lxa;
            // A page not in the mask is full dust everywhere: every cell of the run changes.
            if (cur.Page == null) MakeWritable(cur);
            if (amount >= 255)
            {
                var rs = new ReadOnlySpan<byte>(cur.Rb, idx0, len);
                var ds = new ReadOnlySpan<byte>(cur.Db, idx0, len);
                if (rs.SequenceEqual(new ReadOnlySpan<byte>(ZeroRow, 0, len)) && ds.SequenceEqual(new ReadOnlySpan<byte>(ZeroRow, 0, len)))
                    return;
                if (rs.SequenceEqual(new ReadOnlySpan<byte>(FullRow, 0, len)) && ds.SequenceEqual(new ReadOnlySpan<byte>(FullRow, 0, len)))
                {
                    MakeWritable(cur);
                    new Span<byte>(cur.Rb, idx0, len).Fill(0);
                    new Span<byte>(cur.Db, idx0, len).Fill(0);
                    cur.Removed += 255L * len;
                    cur.Changed += len;
                    Box(cur, lxa, ly);
                    Box(cur, lxb, ly);
                    MirrorRun(job, cur, ly, lxa, lxb, 0, 0);
                    return;
                }
            }
            for (int lx = lxa; lx <= lxb; lx++)
            {
                int idx = ly * CubeSphere.Stride + lx;
                int r = cur.Rb[idx], d = cur.Db[idx];
                int nr = r > amount ? r - amount : 0;
                int nd = d > amount ? d - amount : 0;
                if (nr == r && nd == d) continue;
                MakeWritable(cur);
                cur.Rb[idx] = (byte)nr; cur.Db[idx] = (byte)nd;
                cur.Removed += r - nr;
                cur.Changed++;
                Box(cur, lx, ly);
                if (lx == 0 || ly == 0) MirrorRun(job, cur, ly, lx, lx, nr, nd);
            }
        }

        private void MakeWritable(Cursor cur)
        {
            if (cur.Writable) return;
            if (cur.Page == null) cur.Page = CreatePage(cur.Chunk, cur.Key);
            else cur.Page.MakeWritable();
            cur.Rb = cur.Page.RawBuf;
            cur.Db = cur.Page.DataBuf;
            cur.Writable = true;
        }

        private static void Box(Cursor cur, int x, int y)
        {
            if (x < cur.X0) cur.X0 = x;
            if (x > cur.X1) cur.X1 = x;
            if (y < cur.Y0) cur.Y0 = y;
            if (y > cur.Y1) cur.Y1 = y;
        }

        // Repeats the written cells lxa..lxb of row ly (all now raw/data) in the neighbours' 257th row/column.
        private void MirrorRun(Stroke job, Cursor cur, int ly, int lxa, int lxb, int raw, int data)
        {
            int px = cur.Px, py = cur.Py;
            if (lxa == 0 && px > 0) Mirror(job, cur.Chunk, px - 1, py, 256, ly, raw, data);
            if (ly == 0 && py > 0)
                for (int lx = lxa; lx <= lxb; lx++) Mirror(job, cur.Chunk, px, py - 1, lx, 256, raw, data);
            if (lxa == 0 && ly == 0 && px > 0 && py > 0) Mirror(job, cur.Chunk, px - 1, py - 1, 256, 256, raw, data);
        }

        // Keeps the 257th row/column of a neighbour page equal to the cell just written.
        private void Mirror(Stroke job, Chunk chunk, int px, int py, int x, int y, int raw, int data)
        {
            int key = py * CubeSphere.PagesPerAxis + px;
            int idx = y * CubeSphere.Stride + x;
            MoonCleanMask.Page page = GetPage(chunk, key);
            if (page != null && page.R(idx) == raw && page.D(idx) == data) return;
            if (page == null) page = CreatePage(chunk, key);
            page.MakeWritable();
            page.SetR(idx, raw);
            page.SetD(idx, data);
            page.Grow(x, y);
            job.Touched.Add(page);
        }

        private static MoonCleanMask.Page GetPage(Chunk chunk, int key)
        {
            MoonCleanMask mask = chunk.cleaning;
            if (mask == null || mask.pages == null) return null;
            MoonCleanMask.Page page;
            return mask.pages.TryGetValue(key, out page) ? page : null;
        }

        // A new page of full dust; its 257th row/column copies the neighbours that exist.
        private MoonCleanMask.Page CreatePage(Chunk chunk, int key)
        {
            if (chunk.cleaning == null) chunk.cleaning = new MoonCleanMask();
            if (chunk.cleaning.pages == null) chunk.cleaning.pages = new Il2CppSystem.Collections.Generic.Dictionary<int, MoonCleanMask.Page>();
            var page = new MoonCleanMask.Page(_nextSlot++);
            page.Sum = CubeSphere.FullPageSum;
            page.rawSummed = true;
            int px = key % CubeSphere.PagesPerAxis, py = key / CubeSphere.PagesPerAxis;
            const int S = CubeSphere.Stride, E = CubeSphere.CellsPerPage;
            if (px + 1 < CubeSphere.PagesPerAxis)
            {
                MoonCleanMask.Page right = GetPage(chunk, key + 1);
                if (right != null)
                    for (int y = 0; y < E; y++) { page.SetR(y * S + E, right.R(y * S)); page.SetD(y * S + E, right.D(y * S)); }
            }
            if (py + 1 < CubeSphere.PagesPerAxis)
            {
                MoonCleanMask.Page below = GetPage(chunk, key + CubeSphere.PagesPerAxis);
                if (below != null)
                    for (int x = 0; x < E; x++) { page.SetR(E * S + x, below.R(x)); page.SetD(E * S + x, below.D(x)); }
            }
            if (px + 1 < CubeSphere.PagesPerAxis && py + 1 < CubeSphere.PagesPerAxis)
            {
                MoonCleanMask.Page diag = GetPage(chunk, key + CubeSphere.PagesPerAxis + 1);
                if (diag != null) { page.SetR(E * S + E, diag.R(0)); page.SetD(E * S + E, diag.D(0)); }
            }
            chunk.cleaning.pages[key] = page;
            return page;
        }

        /// <summary>
        /// Queues a check of the sectors under a stroke footprint. Pages under it are counted
        /// again by that check, so values written into them directly are picked up.
        /// </summary>
        public void QueueRegionChecks(Vector3 from, Vector3 to, float width)
        {
            Build();
            Vector3 centre = transform.position;
            D3 a = D3.Of(from - centre), b = D3.Of(to - centre);
            if (!(a.Length > 1e-6) || !(b.Length > 1e-6) || !(width >= 0f)) return;
            D3 p0 = a.Unit(), p1 = b.Unit();
            double theta = Math.Min(width, MaxStrokeWidth) * 0.5 / Radius;
            int frame = Time.frameCount;
            for (int face = 0; face < CubeSphere.Faces; face++)
            {
                double u0, u1, v0, v1;
                if (!CubeSphere.Footprint(face, p0, p1, theta, out u0, out u1, out v0, out v1)) continue;
                int pi0 = Math.Max(0, CubeSphere.IndexOfUv(u0) / 256 - 1), pi1 = Math.Min(63, CubeSphere.IndexOfUv(u1) / 256 + 1);
                int pj0 = Math.Max(0, CubeSphere.IndexOfUv(v0) / 256 - 1), pj1 = Math.Min(63, CubeSphere.IndexOfUv(v1) / 256 + 1);
                for (int py = pj0; py <= pj1; py++)
                {
                    for (int px = pi0; px <= pi1; px++)
                    {
                        MoonCleanMask.Page page = GetPage(_chunks[face], py * CubeSphere.PagesPerAxis + px);
                        if (page != null) page.rawSummed = false;
                        int r = CubeSphere.RegionOfPage(face, px, py);
                        if (_queuedAt[r] < 0) _queuedAt[r] = frame;
                    }
                }
            }
        }
    }
}
